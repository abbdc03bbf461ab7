/*
 * Combines a user with admin and manager flags, a department and direct reports kept as strings.
 */
using System.Collections.Generic;

namespace DordeVio.Models
{
    public class WcmUserInfo
    {
        public MeldeviaUser UserInfo { get; set; }
        public bool IsAdmin { get; set; }
        public bool IsManager { get; set; }
        public List<string> DirectReports { get; set; }
        public string Department { get; set; }
      

        /// <summary>
        /// DirectReports starts empty. IsAdmin and IsManager start false and Department starts null
        /// until they are set.
        /// </summary>
        public WcmUserInfo(MeldeviaUser userInfo)
        {
            this.UserInfo = userInfo;
            this.DirectReports = new List<string>();
        }

       
    }
}
