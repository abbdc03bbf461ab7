namespace DordeVio.MeldeviaServices.Objects
{
    /// <summary>
    /// Payload of the BusinessAppSiteCreated webhook.
    /// </summary>
    public class BusinessAppSiteCreatedEventArgs
    {
        public int SiteId { get; set; }
    }
}
