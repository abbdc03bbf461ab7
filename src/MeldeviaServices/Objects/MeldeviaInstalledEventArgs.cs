namespace DordeVio.MeldeviaServices.Objects
{
    /// <summary>
    /// Payload of the MeldeviaInstalled webhook.
    /// </summary>
    public class MeldeviaInstalledEventArgs
    {
        public string SiteUrl { get; set; }
    }
}
