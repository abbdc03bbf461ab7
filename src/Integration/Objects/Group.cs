namespace DordeVio.Integration.Objects
{
    /// <summary>
    /// A group as Azure AD Graph returns it; names are Azure AD Graph's own.
    /// </summary>
    public class Group
    {
        public string objectId { get; set; }
        public string displayName { get; set; }
    }
}
