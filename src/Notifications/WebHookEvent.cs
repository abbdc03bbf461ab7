namespace DordeVio.Notifications
{
    /// <summary>
    /// An event the Meldevia platform can send webhooks for.
    /// </summary>
    public class WebHookEvent
    {
        public string name { get; set; }
    }
}
