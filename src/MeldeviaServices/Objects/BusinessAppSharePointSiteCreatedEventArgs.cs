namespace DordeVio.MeldeviaServices.Objects
{
    /// <summary>
    /// Payload of the BusinessAppSharePointSiteCreated webhook; names are lower camel case as sent.
    /// </summary>
    public class BusinessAppSharePointSiteCreatedEventArgs
    {
        public string siteUrl { get; set; }
        public int siteId { get; set; }
        public string creatorLoginName { get; set; }
    }
}
