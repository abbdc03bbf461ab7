using System;
using System.Collections.Generic;
using DordeVio.Caching;
using DordeVio.Integration.Objects;

namespace DordeVio.Integration.Managers
{
    /// <summary>
    /// Directory lookups for users and groups. Members taking a CacheDuration let the caller choose
    /// how long results stay cached; the others take none.
    /// </summary>
    public interface IADManager
    {
        
        /// <summary>
        /// Looks a user up by principal name rather than object id.
        /// </summary>
        AzureUser GetUser(string upn, CacheDuration cacheDuration);

        /// <summary>
        /// Retrieves User from AAD
        /// </summary>
        /// <param name="id">GUID for User They are Found by ObjectId or UPN
        /// </param><returns></returns>
        AzureUser GetUser(Guid id, CacheDuration cacheDuration);

        /// <summary>
        /// Searches the users.
        /// </summary>
        /// <param name="searchTerm">The search term.</param>
        /// <param name="duration">The duration.</param>
        /// <returns></returns>
        IEnumerable<AzureUser> SearchUsers(string searchTerm, CacheDuration duration);

        /// <summary>
        /// Returns all AAD security groups
        /// </summary>
        /// <returns>Returns AAD security groups by groupId and Display name! 
        /// </returns>
        IEnumerable<AzureGroup> GetGroups();

        /// <summary>
        /// Returns every directory user, so callers should give a long CacheDuration to avoid
        /// repeated full reads.
        /// </summary>
        IEnumerable<UserDetails> GetAllUsers(CacheDuration duration);

        /// <summary>
        /// Searches the groups.
        /// </summary>
        /// <param name="searchTerm">Search term.</param>
        /// <returns>List of AAD security groups</returns>
        IEnumerable<AzureGroup> SearchGroups(string searchTerm);

        /// <summary>
        /// Checks if a userId is Ina Given Role
        /// </summary>
        /// <param name="upn"></param>
        /// <param name="groupIds"></param>
        /// <returns></returns>
        bool UserIsInRole(string upn, IEnumerable<Guid> groupIds);

        /// <summary>
        /// Determines whether [is user in role] [the specified user identifier].
        /// </summary>
        /// <param name="upn">user principal name.</param>
        /// <param name="groupId">The group identifier.</param>
        /// <returns>true/false if user is in the group</returns>
        bool UserIsInRole(string upn,Guid groupId);

        /// <summary>
        /// Users the roles.
        /// </summary>
        /// <param name="upn">user principal name.</param>
        /// <returns>the group id that the user belongs to.</returns>
        IEnumerable<Guid> UserRoles(string upn);

        /// <summary>
        /// Gets the users group display names.
        /// </summary>
        /// <param name="upn">User's principal name</param>
        /// <returns>the display name of the group that the user belongs to.</returns>
        IEnumerable<string> GetUsersGroupDisplayName(string upn);

        /// <summary>
        /// Takes several group ids at once and returns the groups with their users.
        /// </summary>
        IEnumerable<AzureGroup> GetGroupUsers(IEnumerable<Guid> groupIds);

        /// <summary>
        /// Finds a group by its name, not its id, and includes its users.
        /// </summary>
        AzureGroup GetGroupWithUsers(string groupName, CacheDuration cacheDuration);

        /// <summary>
        /// Batch lookup by login names, cached for the given duration.
        /// </summary>
        IEnumerable<UserDetails> GetUsers(IEnumerable<string> loginNames, CacheDuration duration);

        /// <summary>
        /// verify connectivity to services
        /// </summary>
        /// <param name="message">return message for good connection or not</param>
        /// <returns>true if a connection can be made, false if not</returns>
        bool VerifyConnection(out string message);

        /// <summary>
        /// Direct reports of the user with this object id, cached for the given duration.
        /// </summary>
        IEnumerable<UserDetails> GetDirectReports(Guid userID, CacheDuration duration);

    }
}
