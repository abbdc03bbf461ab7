using System;

namespace DordeVio.MeldeviaServices.Objects
{
    /// <summary>
    /// Enum that represent that security principal types in Meldevia
    /// </summary>
    public enum MeldeviaPrincipalType
    {
        /// <summary>
        /// Not set
        /// </summary>
        None = 0,
        /// <summary>
        /// User
        /// </summary>
        User = 1,
        /// <summary>
        /// Distribution list (exchange)
        /// </summary>
        DistributionList = 2,
        /// <summary>
        /// O365 / Azure AD
        /// </summary>
        SecurityGroup = 4,
        /// <summary>
        /// SharePoint group
        /// </summary>
        SharePointGroup = 8,
        /// <summary>
        /// This represents a combination of all principal types
        /// </summary>
        All = 1 + 2 + 4 + 8
    }
}
