namespace DordeVio.Integration.Objects
{
    /// <summary>
    /// Target types, possible to grant permissions for when the user has the specific role.
    /// </summary>
    public enum PermissionTargetType : byte
    {
        /// <summary>
        /// Stored in a byte, so a value must stay within 0 to 255; the name's spelling is used as
        /// it stands.
        /// </summary>
        BussinessApp = 1
    }
}
