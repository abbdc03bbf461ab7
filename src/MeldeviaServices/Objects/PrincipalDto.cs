using System;

namespace DordeVio.MeldeviaServices.Objects
{
    /// <summary>
    /// A principal as the platform's business-app and noticeboard endpoints exchange it.
    /// </summary>
    public class PrincipalDto
    {
        public int PrincipalID { get; set; }
        public string LoginName { get; set; }
        public string DisplayName { get; set; }
        public Guid? GroupId { get; set; }
        public PrincipalType Type { get; set; }
    }
}
