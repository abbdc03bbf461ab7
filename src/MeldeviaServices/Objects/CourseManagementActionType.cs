/*
 * Lists the kinds of course actions, from signing up and cancelling to waiting-list moves and
 * mailing participants.
 */
using System.Net.Http;
using System.Security.Principal;
using DordeVio.MeldeviaServices.Objects;

namespace DordeVio.MeldeviaServices.Objects
{
    public enum CourseManagementActionType
    {
        signup,
        cancel,
        signupOthers,
        autoSignupFromWaitingList,
        addedToWaitingList,
        mailParticipants
    }
}
