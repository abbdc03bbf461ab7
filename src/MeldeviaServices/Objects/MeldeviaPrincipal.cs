namespace DordeVio.MeldeviaServices.Objects
{
    /// <summary>
    /// A principal of the Meldevia platform as its principal endpoints return it.
    /// </summary>
    public class MeldeviaPrincipal
    {
        public string DisplayName { get; set; }
        public string LoginName { get; set; }
        public string Email { get; set; }
    }
}
