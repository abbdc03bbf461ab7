/*
 * Holds four string properties and no logic; each stays null until set, as when a payload leaves
 * it out.
 */
namespace DordeVio.MeldeviaServices.Objects
{
    /// <summary>
    /// Payload of the MeldeviaSiteCreated webhook.
    /// </summary>
    public class MeldeviaSiteCreatedEventArgs
    {
        public string ParentWebUrl { get; set; }
        public string SiteUrl { get; set; }
        public string CreatorLoginName { get; set; }
        public string TemplateName { get; set; }
    }
}
