/*
 * Describes a view tied to a device and an optional channel set, with nullable flags for the
 * current user and display settings in ExtendedProperties.
 */
using System;

namespace DordeVio.Integration.Objects
{
    [Serializable]
    public class ViewDto
    {
        public Guid Id { get; set; }
        public int? ChannelSetId { get; set; }
        public int DeviceId { get; set; }
        public string DeviceIdentifier { get; set; }
        public bool? EditableByCurrentUser { get; set; }
        public bool? IsSharedChannelSet { get; set; }
        public ExtendedProperties ExtendedProperties { get; set; }
    }

    /// <summary>
    /// Property names start in lowercase and serialize as written under default serializer naming.
    /// </summary>
    public class ExtendedProperties
    {
        public int itemsPerPage { get; set; }
        public int maxNumberOfPages { get; set; }
        public string defaultSelection { get; set; }
        public bool hideToolbar { get; set; }
        public string archiveUrl { get; set; }
        public string overviewTemplate { get; set; }
        public string showItemTemplate { get; set; }
    }
}
