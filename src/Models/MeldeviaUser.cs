/*
 * A user's display name, login name and email. Each starts as an empty string rather than null.
 */
namespace DordeVio.Models
{
    public class MeldeviaUser
    {
        public MeldeviaUser()
        {
            DisplayName = string.Empty;
            LoginName = string.Empty;
            Email = string.Empty;
        }
        public string DisplayName { get; set; }
        public string LoginName { get; set; }
        public string Email { get; set; }
    }
}
