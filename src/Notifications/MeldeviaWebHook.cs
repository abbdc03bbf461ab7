namespace DordeVio.Notifications
{
    /// <summary>
    /// A webhook registration on the Meldevia platform; names are the platform's own.
    /// </summary>
    public class MeldeviaWebHook
    {
        public bool enabled { get; set; }
        public string url { get; set; }
        public WebHookEvent webHookEvent { get; set; }
    }
}
