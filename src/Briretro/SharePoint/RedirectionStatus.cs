using System.Web;

namespace Briretro.SharePoint
{
    /// <summary>
    /// Enumerates the Redirect Status values, ie whether the user should be redirected to the Mobile site or not
    /// </summary>
    public enum RedirectionStatus
    {
        /// <summary>
        /// A status of OK means we should display the standard site
        /// </summary>
        Ok,
        
        /// <summary>
        /// A status of ShouldRedirect means a redirect should take place
        /// </summary>
        ShouldRedirect,
        
        /// <summary>
        /// A status of Canotredirect means that the redirect shouldn't take place even if it appears it should (ie mobile device)
        /// </summary>
        CanNotRedirect
    }
}
