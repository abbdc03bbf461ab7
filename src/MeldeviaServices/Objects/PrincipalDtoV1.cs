using System;

namespace DordeVio.MeldeviaServices.Objects
{
    /// <summary>
    /// The V1 noticeboard endpoints name the principal's id Id instead of PrincipalID.
    /// </summary>
    public class PrincipalDtoV1
    {
        public int Id { get; set; }
        public string LoginName { get; set; }
        public string DisplayName { get; set; }
        public Guid? GroupId { get; set; }
        public PrincipalType Type { get; set; }
    }
}
