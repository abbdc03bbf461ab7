namespace DordeVio.Integration.Objects
{
    /// <summary>
    /// A project site to create in a business-app instance. A SharePoint site is provisioned for it
    /// only when ExternalResources.SharePointSite is given.
    /// </summary>
    public class MeldeviaProject
    {
        public int SiteTypeId { get; set; }
        public ExternalResourcesDto ExternalResources { get; set; }

        public class ExternalResourcesDto
        {
            public object SharePointSite { get; set; }
        }
    }
}
