namespace DordeVio.Integration.Objects
{
    /// <summary>
    /// Status of a site collection install started through InstallMeldevia; no member is read here.
    /// </summary>
    public class SitecollectionInstallationStatus
    {
    }
}
