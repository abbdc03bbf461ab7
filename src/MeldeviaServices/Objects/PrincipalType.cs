namespace DordeVio.MeldeviaServices.Objects
{
    /// <summary>
    /// Only User and Group; the flag-style MeldeviaPrincipalType is a separate enum with other
    /// values.
    /// </summary>
    public enum PrincipalType
    {
        User = 1,
        Group = 2
    }
}
