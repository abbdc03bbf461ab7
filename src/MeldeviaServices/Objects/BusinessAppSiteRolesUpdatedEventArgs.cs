namespace DordeVio.MeldeviaServices.Objects
{
    /// <summary>
    /// Payload of the BusinessAppSiteRolesUpdated webhook: Action is "Add" or "Remove".
    /// </summary>
    public class BusinessAppSiteRolesUpdatedEventArgs
    {
        public string Action { get; set; }
        public int RoleId { get; set; }
        public int SiteId { get; set; }
        public PrincipalDto Principal { get; set; }
    }
}
