using AutoMapper;
using System;
using DordeVio.Integration.Services;
using DordeVio.Integration.Objects;
using System.Collections.Generic;
using DordeVio.Caching;
using System.Linq;
using System.Web.Configuration;

namespace DordeVio.Integration.Managers
{
    public class AzureADManager : IADManager
    {
        internal readonly AzureADService azureAD;
        private readonly ILogger logger;
        private readonly ICache caching;
        private string clientId;
        private string key;
        private string tenantName;

        private string departmentFieldName = "department";
        public readonly Guid UserNotFoundObjID = new Guid("{3B50248D-EDC0-4E85-B857-ECC26648530C}");

        /// <summary>
        /// Initializes the AzureADManager for managing requests to Azure AD. Settings must be supplied in appSettings to connect and authenticate to Azure AD.
        /// </summary>
        /// <param name="logger">A logger object for performing logging.</param>
        /// <param name="caching">A provider object to store intermediate results.</param>
        public AzureADManager(ILogger logger, ICache caching)
        {
            tenantName = getAppSetting("AzureTenantname");
            string featureToggle = getAppSetting("featureToggle:MultiTenantAD");
            bool enabled;
            bool multiTenantAD = false;
            // The toggle counts only when it parses as a boolean. A missing or unparsable value
            // leaves single-tenant settings in use.
            bool success = bool.TryParse(featureToggle, out enabled);
            if (success) multiTenantAD = enabled;

            // Multi-tenant mode switches only the client id and key. The tenant name always comes
            // from AzureTenantname.
            if (multiTenantAD)
            {
                clientId = getAppSetting("MTAzureADClientID");
                key = getAppSetting("MTAzureADKey");
            }
            else
            {
                clientId = getAppSetting("AzureADClientID");
                key = getAppSetting("AzureADKey");
            }

            // The service is built from the chosen credentials, so the settings must be resolved
            // before this line.
            azureAD = new AzureADService(logger, caching, tenantName, clientId, key);
            this.logger = logger;
            this.caching = caching;
        }

        /// <summary>
        /// Retreives the AzureUser information from Azure AD for a given user's email/login.
        /// </summary>
        /// <param name="email">Email or login (these are the same in Azure AD) to find the user by.</param>
        /// <param name="cacheDuration">If a value is provided, the result will be cached for that duration.</param>
        /// <returns></returns>
        public AzureUser GetUser(string email, CacheDuration cacheDuration)
        {
            var userDetails = getUser(email, cacheDuration);
            var azureUser = mapToAzureUser(userDetails);
            return azureUser;
        }

        /// <summary>
        /// Retreives the AzureUser information from Azure AD for a given user's object id.
        /// </summary>
        /// <param name="id">Object id of the user in Azure AD.</param>
        /// <param name="cacheDuration">If a value is provided, the result will be cached for that duration.</param>
        /// <returns></returns>
        public AzureUser GetUser(Guid id, CacheDuration cacheDuration)
        {
            var userDetails = getUser(id, cacheDuration);
            var azureUser = mapToAzureUser(userDetails);
            return azureUser;
        }

        /// <summary>
        /// Updates an AzureUser in Azure AD. Most properties can be modified. Currently, group membership can not be changed throug this method.
        /// </summary>
        /// <param name="user">User information to update.</param>
        public void UpdateUser(AzureUser user)
        {
            azureAD.UpdateUser(user.DisplayName, user.Email, user.Department, user.Password, user.PrincipalName);
        }

        /// <summary>
        /// Creates a new AzureUser in Azure AD. Sets the "department" property to the value in the Department property of `user`.
        /// </summary>
        /// <param name="user">AzureUser information to create.</param>
        public void CreateUser(AzureUser user)
        {
            azureAD.CreateUser(user.DisplayName, user.Email, user.Department, user.Password, user.PrincipalName);
        }

        /// <summary>
        /// Deletes a user based on login
        /// </summary>
        /// <param name="principalName">Login name of a user to delete.</param>
        public void DeleteUser(string principalName)
        {
            azureAD.DeleteUser(principalName);
        }

        /// <summary>
        /// Deletes a User in Azure AD based on their associated AzureUser object.
        /// </summary>
        /// <param name="user">AzureUser object associated to the Azure AD user to delete.</param>
        public void DeleteUser(AzureUser user)
        {
            DeleteUser(user.PrincipalName);
        }

        /// <summary>
        /// Searches Azure AD for users matching the given search term
        /// </summary>
        /// <param name="searchTerm">String to use when search Azure AD for matching users.</param>
        /// <param name="duration">If a value is provided, the result will be cached for that duration.</param>
        /// <returns></returns>
        public IEnumerable<AzureUser> SearchUsers(string searchTerm, CacheDuration duration)
        {
            var allUsers = azureAD.SearchForUsers(searchTerm);
            // Each returned user is cached under both its id key and its login key, so later
            // GetUser calls by email or id can skip Azure AD.
            if (duration != CacheDuration.None)
                foreach (var user in allUsers)
                    addUserDetailToCache(user, duration);

            // The list is materialized here so the mapping runs once and is not deferred to the
            // caller.
            return allUsers.Select(u => mapToAzureUser(u)).ToList();
        }

        /// <summary>
        /// Returns a list of all groups in Azure Active Directory.
        /// </summary>
        /// <returns></returns>
        public IEnumerable<AzureGroup> GetGroups()
        {
            IEnumerable<Group> allGroups = azureAD.GetGroups();
            return groupsToAzureGroups(allGroups);
        }

        /// <summary>
        /// Gets all users in the directory.
        /// </summary>
        /// <param name="duration"></param>
        /// <returns></returns>
        public IEnumerable<UserDetails> GetAllUsers(CacheDuration duration)
        {
            var allUsers = azureAD.GetAllUsers();
            if (duration != CacheDuration.None)
                foreach (var user in allUsers)
                    addUserDetailToCache(user, duration);
            return allUsers;
        }

        /// <summary>
        /// Gets the Direct Reports of the given user.
        /// </summary>
        /// <param name="userID"></param>
        /// <param name="duration"></param>
        /// <returns></returns>
        public IEnumerable<UserDetails> GetDirectReports(Guid userID, CacheDuration duration)
        {
            string cacheKey = string.Format("DirectReports:{0}", userID.ToString());
            List<Guid> userIds = caching.GetFromCache<List<Guid>>(cacheKey);

            // A null list means no cached direct reports. An empty list that was cached is still a
            // hit and returns no users without calling Azure AD.
            if (userIds == null)
            {
                IEnumerable<UserDetails> results = azureAD.GetDirectReports(userID);
                // With None nothing is written, so the next call queries Azure AD again.
                // Each report is also cached on its own so the id list above can be resolved
                // later.
                if (duration != CacheDuration.None){
                    userIds = new List<Guid>();
                    foreach (var user in results)
                    {
                        addUserDetailToCache(user, duration);
                        userIds.Add(user.objectId);
                        
                    }
                    caching.AddToCache<List<Guid>>(cacheKey, userIds, duration);
                }
                return results;
            }
            else
            {
                // On a cache hit only the ids were cached, so each report is reloaded through
                // getUser. That reads the per-user cache, and on a per-user miss it makes one
                // Azure AD call per id.
                List<UserDetails> allUsers = new List<UserDetails>();
                foreach(var guid in userIds)
                {
                    allUsers.Add(getUser(guid, duration));
                }
                return allUsers;
            }
        }

        /// <summary>
        /// Searches Azure AD for groups matching the given search term.
        /// </summary>
        /// <param name="searchTerm">Used for searching the displayname property of groups.</param>
        /// <returns></returns>
        public IEnumerable<AzureGroup> SearchGroups(string searchTerm)
        {
            var matchingGroups = azureAD.SearchForGroups(searchTerm);
            return matchingGroups.Select(u => AutoMapper.Mapper.Map<AzureGroup>(u)).ToList();
        }

        /// <summary>
        /// Returns true if the user is a member of any of the specified groups
        /// </summary>
        /// <param name="userEmail">User's email/login</param>
        /// <param name="groupIds">Groups to check for membership</param>
        /// <returns>True if a member</returns>
        public bool UserIsInRole(string userEmail, IEnumerable<Guid> groupIds)
        {
            var userGroupIds = azureAD.GetUsersGroupIDs(userEmail);
            // True when any one of the requested groups appears among the user's group ids. An
            // empty groupIds always yields false.
            return groupIds.Any(allowedGroupId => userGroupIds.Contains(allowedGroupId));
        }

        /// <summary>
        /// Returns true if the user is a member of the specified groups.
        /// </summary>
        /// <param name="userEmail">User's email/login</param>
        /// <param name="groupId">Group to check for membership</param>
        /// <returns>True if a member</returns>
        public bool UserIsInRole(string userEmail, Guid groupId)
        {
            return UserIsInRole(userEmail, new Guid[] { groupId });
        }

        /// <summary>
        /// Get the Azure roles assigned to a user.
        /// </summary>
        /// <param name="userEmail">User's email/login</param>
        /// <returns>User's assigned groups in Azure AD</returns>
        public IEnumerable<Guid> UserRoles(string userEmail)
        {
            return azureAD.GetUsersGroupIDs(userEmail);
        }

        /// <summary>
        /// Get the display names of the Azure groups assigned to a user based on user email.
        /// </summary>
        /// <param name="userEmail">User's email/login</param>
        /// <returns>User's assigned groups in Azure AD</returns>
        public IEnumerable<string> GetUsersGroupDisplayName(string userEmail)
        {
            return azureAD.GetUsersGroupDisplayName(userEmail);
        }

        /// <summary>
        /// Creates an Azure AD Group to be used for TMS (currently unsupported)
        /// </summary>
        /// <param name="groupName"></param>
        /// <param name="displayName"></param>
        /// <returns></returns>
        public AzureGroup CreateGroup(string groupName, string displayName)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns all users assigned to an Azure AD Group.
        /// </summary>
        /// <param name="groupIds"></param>
        /// <returns></returns>
        public IEnumerable<AzureGroup> GetGroupUsers(IEnumerable<Guid> groupIds)
        {
            var allGroup = azureAD.GetGroupUsers(groupIds, true);
            // The projection is lazy, so each enumeration by the caller maps the groups again.
            return allGroup.Select(AutoMapper.Mapper.Map<AzureGroup>);
        }

        /// <summary>
        /// Returns a group with its assigned users. Groups are managed in Azure AD Portal.
        /// </summary>
        /// <param name="groupName">Name of the group to find</param>
        /// <returns>AzureGroup with assigned users</returns>
        public AzureGroup GetGroupWithUsers(string groupName, CacheDuration cacheDuration)
        {
            if (string.IsNullOrWhiteSpace(groupName))
                return null;

            string cacheKey = string.Format("ADGroup:{0}", groupName);
            var group = caching.GetFromCache<AzureGroup>(cacheKey);
            if (group == null)
            {
                // Only the first search match is used. When several groups share a display-name
                // match, the one returned depends on the order from Azure AD.
                group = SearchGroups(groupName).FirstOrDefault();
                if (group != null)
                {
                    // This calls the single-id overload, which returns null when Azure AD gives
                    // back no group, so Users can be null here.
                    group.Users = GetGroupUsers(group.Id);
                }

                // The result is cached even when no group matched, so a null group is handed to
                // the cache with the chosen duration.
                caching.AddToCache<AzureGroup>(cacheKey, group, cacheDuration);
            }
            return group;
        }

        /// <summary>
        /// Returns a list of users assigned to a group. Groups are managed in Azure AD Portal.
        /// </summary>
        /// <param name="groupId">ID of the Azure AD group</param>
        /// <returns></returns>
        public List<AzureUser> GetGroupUsers(Guid groupId)
        {
            List<AzureUser> users = null;
            var groupIds = new List<Guid>() { groupId };

            var group = azureAD.GetGroupUsers(groupIds, true).FirstOrDefault();
            if (group != null)
            {
                users = Mapper.Map<AzureGroup>(group).Users;
            }
            return users;
        }

        /// <summary>
        /// Retrieves full user metadata based on an email/login.
        /// </summary>
        /// <param name="loginNames"></param>
        /// <returns></returns>
        public IEnumerable<UserDetails> GetUsers(IEnumerable<string> loginNames, CacheDuration duration)
        {
            var allUsers = azureAD.GetUsers(loginNames);
            if (duration != CacheDuration.None)
                foreach (var user in allUsers)
                    addUserDetailToCache(user, duration);
            return allUsers;
        }

        public bool VerifyConnection(out string message)
        {
            try
            {
                // Any search that completes counts as a working connection. The term only has to
                // be a valid query, and its results are discarded.
                azureAD.SearchForUsers("verifyConnection");
                message = "";
                return true;
            }
            catch (Exception ex)
            {
                // Failures are reported through the message instead of being thrown, and message
                // is an empty string on success.
                message = ex.Message;
                return false;
            }
        }

        #region AutoMapper

        /// <summary>
        /// Mappings are registered once per AppDomain through the static AutoMapper API, before any
        /// instance can map. Every Mapper.Map call in this class depends on them.
        /// </summary>
        static AzureADManager()
        {
            AutoMapper.Mapper.Initialize(cfg =>
            {
                cfg.CreateMap<UserDetails, AzureUser>()
                    .ForMember(dest => dest.Id, opt => opt.MapFrom(src => src.objectId))
                    .ForMember(dest => dest.Enabled, opt => opt.MapFrom(src => src.accountEnabled))
                    .ForMember(dest => dest.Email, opt => opt.MapFrom(src =>
                        !string.IsNullOrEmpty(src.mail) ? src.mail : (src.otherMails.Any() ? src.otherMails[0] : src.userPrincipalName)))
                    .ForMember(dest => dest.Department, opt => opt.MapFrom(src => src.department))
                    .ForMember(dest => dest.PrincipalName, opt => opt.MapFrom(src => src.userPrincipalName))
                    ;

                cfg.CreateMap<Group, AzureGroup>()
                    .ForMember(dest => dest.Id, opt => opt.MapFrom(src => Guid.Parse(src.objectId)))
                    ;

                cfg.CreateMap<AzureADService.GroupWithUsers, AzureGroup>()
                    .ForMember(dest => dest.Id, opt => opt.MapFrom(src => src.Id))
                    .ForMember(dest => dest.DisplayName, opt => opt.MapFrom(src => src.Name))
                    .ForMember(dest => dest.Users, opt => opt.MapFrom(src => src.AllUserLogins))
                    ;

                cfg.CreateMap<IEnumerable<Group>, IEnumerable<AzureGroup>>();
            });
        }
        #endregion

        /// <summary>
        /// Checks the WebConfigurationManager for a string value matching the supplied key.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        private string getAppSetting(string key)
        {
            return WebConfigurationManager.AppSettings.Get(key);
        }

        /// <summary>
        /// Maps UserDetails to an AzureUser and fills in the department from the configured field.
        /// </summary>
        private AzureUser mapToAzureUser(UserDetails userDetails)
        {
            var azureUser = AutoMapper.Mapper.Map<AzureUser>(userDetails);

            // Add department info
            if (azureUser != null && !string.IsNullOrWhiteSpace(departmentFieldName))
                azureUser.Department = userDetails[departmentFieldName] as string;

            return azureUser;
        }

        #region Caching methods
        private UserDetails getUser(string email, CacheDuration cacheDuration)
        {
            UserDetails user = getUserDetailFromCache(email);
            if (user == null)
            {
                user = azureAD.GetUser(email);
                // On a miss the fresh result is written back even when cacheDuration is
                // None. What that value means here rests on the cache provider. A null
                // result is skipped by addUserDetailToCache.
                addUserDetailToCache(user, cacheDuration);
            }
            return user;
        }
        private UserDetails getUser(Guid id, CacheDuration cacheDuration)
        {
            UserDetails user = getUserDetailFromCache(id);
            if (user == null)
            {
                // The object id is passed in its string form, which the service also accepts in
                // place of an email or login.
                user = azureAD.GetUser(id.ToString());
                addUserDetailToCache(user, cacheDuration);
            }
            return user;
        }
        private string getUserDetailCacheKey(Guid id)
        {
            return string.Format("userDetails:{0}", id.ToString());
        }
        private string getUserObjIdCacheKey(string loginName)
        {
            // The key uses the login exactly as given, so lookups that differ only in case use
            // separate cache entries.
            return string.Format("userObjId:{0}", loginName);
        }
        private void addUserDetailToCache(UserDetails userDetail, CacheDuration cacheDuration)
        {
            if (userDetail != null)
            {
                // Each user is stored under two keys: the full details by object id, and the
                // object id by principal name. A lookup by email finds the id first, then the
                // details, so both entries must be written together.
                string key = getUserDetailCacheKey(userDetail.objectId);
                caching.AddToCache<UserDetails>(key, userDetail, cacheDuration);

                key = getUserObjIdCacheKey(userDetail.userPrincipalName);
                caching.AddToCache<Guid>(key, userDetail.objectId, cacheDuration);
            }
        }
        private UserDetails getUserDetailFromCache(Guid id)
        {
            string key = getUserDetailCacheKey(id);
            return caching.GetFromCache<UserDetails>(key);
        }

        private UserDetails getUserDetailFromCache(string loginName)
        {
            string key = getUserObjIdCacheKey(loginName);
            // A cache miss yields Guid.Empty rather than null, so Guid.Empty is treated as "not
            // cached" and no detail lookup is made.
            Guid userObjId = caching.GetFromCache<Guid>(key);
            if (userObjId != Guid.Empty)
                return getUserDetailFromCache(userObjId);

            return null;
        }
        #endregion

        private IEnumerable<AzureGroup> groupsToAzureGroups(IEnumerable<Group> groups)
        {
            List<AzureGroup> groupList = new List<AzureGroup>();
            foreach (var g in groups)
            {
                groupList.Add(new AzureGroup
                {
                    DisplayName = g.displayName,
                    Id = Guid.Parse(g.objectId),
                    Users = null
                });
            }
            return groupList;
        }
    }
}
