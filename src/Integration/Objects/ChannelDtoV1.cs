/*
 * Carries a channel in flat form: child channels, content types and principals appear only as
 * integer ids, and parents appear as ParentChannelId and InheritedParentChannelId, so no object
 * graph is nested.
 */
using System;
using System.Collections.Generic;

namespace DordeVio.Integration.Objects
{
    [Serializable]
    public class ChannelDtoV1
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int SortOrder { get; set; }
        public bool BreakRightsInheritance { get; set; }
        public bool CanContainItems { get; set; }
        public bool External { get; set; }
        public bool? CanOnlyEditItsOwn { get; set; }
        public int? ParentChannelId { get; set; }
        public int? InheritedParentChannelId { get; set; }
        public int ItemCount { get; set; }
        public string PermissionTarget { get; set; }

        public ICollection<int> ChildChannelIds { get; set; }
        public ICollection<int> ContentTypeIds { get; set; }
        public ICollection<int> MandatoryPrincipalIds { get; set; }
        public ICollection<int> SuggestedPrincipalIds { get; set; }
        public ICollection<int> ReadRightsPrincipalIds { get; set; }
        public ICollection<int> WriteRightsPrincipalIds { get; set; }
        
        /// <summary>
        /// These current-user flags have no JsonProperty attribute, so their null handling follows
        /// the serializer's settings, unlike the matching flags on ChannelDto.
        /// </summary>
        public bool? VisibleInCurrentView { get; set; }
        public bool? MandatoryForCurrentUser { get; set; }
        public bool? SuggestedForCurrentUser { get; set; }
        public bool? PersonalSelectedForCurrentUser { get; set; }
        public bool? WriteAllowedForCurrentUser { get; set; }
        public bool? ReadAllowedForCurrentUser { get; set; }

        /// <summary>
        /// Starts all six id collections as empty lists, so a new instance serializes empty arrays
        /// rather than nulls and callers can add ids directly.
        /// </summary>
        public ChannelDtoV1()
        {
            ChildChannelIds = new List<int>();
            MandatoryPrincipalIds = new List<int>();
            SuggestedPrincipalIds = new List<int>();
            ReadRightsPrincipalIds = new List<int>();
            WriteRightsPrincipalIds = new List<int>();
            ContentTypeIds = new List<int>();
        }
    }
}
