/*
 * A plain data holder for the webhook's fields: which mail action to take, for which site and
 * detail page, and which participants to notify.
 */
using System.Collections.Generic;

namespace DordeVio.MeldeviaServices.Objects
{
    /// <summary>
    /// Payload of the CourseManagementMailSending webhook.
    /// </summary>
    public class CourseManagementMailSendingEventArgs
    {
        public string ActionType { get; set; }
        public int SiteId { get; set; }
        public bool IncludePeopleOnWaitingList { get; set; }
        public string DetailPageUrl { get; set; }
        public List<PrincipalDto> ParticipantsToNotify { get; set; }
    }
}
