/*
 * Wraps Azure AD Graph REST calls for users and groups behind synchronous methods. Every public
 * method ends in send, which builds the tenant URL with the API version appended, gets a fresh
 * client-credential token for each request, sends JSON and parses the JSON reply. Collection reads
 * go through getAll, which keeps following next links until none is left. Group membership is
 * walked recursively by addGroupMembers, which shares one user dictionary and one visited set per
 * top-level group. Each failed call is logged before it is thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using DordeVio.Caching;
using DordeVio.Integration.Objects;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DordeVio.Integration.Services
{
    /// <summary>
    /// Reads and changes users and groups through Azure AD Graph (api-version 1.6), with a token
    /// that the app's client credentials get for the tenant.
    /// </summary>
    public class AzureADService
    {
        private const string graphUrl = "https://graph.windows.net";
        private const string apiVersion = "api-version=1.6";

        private readonly ILogger logger;
        private readonly ICache caching;
        private readonly string tenantName;
        private readonly string clientId;
        private readonly string key;

        public class GroupWithUsers
        {
            public Guid Id { get; set; }
            public string Name { get; set; }
            public List<UserDetails> AllUserLogins { get; set; }
        }

        public AzureADService(ILogger logger, ICache caching, string tenantName, string clientId, string key)
        {
            this.logger = logger;
            this.caching = caching;
            this.tenantName = tenantName;
            this.clientId = clientId;
            this.key = key;
        }

        /// <summary>
        /// The user by login or object id, or null when Azure AD has no such user.
        /// </summary>
        public UserDetails GetUser(string loginOrId)
        {
            // notFoundIsNull makes an unknown login give null instead of an exception. The id is
            // escaped so that a login containing @ or # stays one path segment.
            var user = send(HttpMethod.Get, $"users/{Uri.EscapeDataString(loginOrId)}", null, true);
            return user?.ToObject<UserDetails>();
        }

        public IEnumerable<UserDetails> GetUsers(IEnumerable<string> loginNames)
        {
            // Each login costs one request plus a token fetch. Logins Azure AD does not know drop
            // out, so the result can be shorter than the input. ToList runs all the requests at
            // once.
            return loginNames.Select(GetUser).Where(u => u != null).ToList();
        }

        public IEnumerable<UserDetails> SearchForUsers(string searchTerm)
        {
            // The term is quoted once and used in all three startswith clauses; for example,
            // O'Neil becomes O''Neil before URL escaping.
            var term = odataString(searchTerm);
            return getAll<UserDetails>($"users?$filter=startswith(displayName,'{term}') or startswith(userPrincipalName,'{term}') or startswith(mail,'{term}')");
        }

        public IEnumerable<UserDetails> GetAllUsers()
        {
            return getAll<UserDetails>("users");
        }

        public IEnumerable<UserDetails> GetDirectReports(Guid userId)
        {
            return getAll<UserDetails>($"users/{userId}/directReports");
        }

        public void CreateUser(string displayName, string email, string department, string password, string principalName)
        {
            send(HttpMethod.Post, "users", new
            {
                accountEnabled = true,
                displayName,
                mailNickname = principalName.Split('@')[0],
                userPrincipalName = principalName,
                passwordProfile = new { password, forceChangePasswordNextLogin = false },
                department,
                otherMails = new[] { email }
            });
        }

        /// <summary>
        /// An empty password leaves the user's password as it is.
        /// </summary>
        public void UpdateUser(string displayName, string email, string department, string password, string principalName)
        {
            // As a PATCH, this sends only these fields, so properties left out keep their values
            // in Azure AD.
            var user = new JObject
            {
                ["displayName"] = displayName,
                ["department"] = department,
                ["otherMails"] = new JArray(email)
            };
            if (!string.IsNullOrEmpty(password))
            {
                user["passwordProfile"] = JObject.FromObject(new { password, forceChangePasswordNextLogin = false });
            }
            send(new HttpMethod("PATCH"), $"users/{Uri.EscapeDataString(principalName)}", user);
        }

        public void DeleteUser(string principalName)
        {
            // A principal that does not exist gives an exception here, since notFoundIsNull is
            // left false.
            send(HttpMethod.Delete, $"users/{Uri.EscapeDataString(principalName)}", null);
        }

        public IEnumerable<Group> GetGroups()
        {
            return getAll<Group>("groups");
        }

        public IEnumerable<Group> SearchForGroups(string searchTerm)
        {
            // Uses the same quoting as SearchForUsers, matching on the display name only.
            return getAll<Group>($"groups?$filter=startswith(displayName,'{odataString(searchTerm)}')");
        }

        public IEnumerable<Guid> GetUsersGroupIDs(string email)
        {
            // Guid.Parse throws if a group's objectId is not a GUID. This method and the
            // display-name variant each walk memberOf separately.
            return getUsersGroups(email).Select(g => Guid.Parse(g.objectId)).ToList();
        }

        public IEnumerable<string> GetUsersGroupDisplayName(string email)
        {
            return getUsersGroups(email).Select(g => g.displayName).ToList();
        }

        /// <summary>
        /// Each group with its users; with includeNestedGroups the users of member groups count
        /// too. Ids Azure AD does not know are left out.
        /// </summary>
        public IEnumerable<GroupWithUsers> GetGroupUsers(IEnumerable<Guid> groupIds, bool includeNestedGroups)
        {
            var result = new List<GroupWithUsers>();
            foreach (var groupId in groupIds)
            {
                // Reading the group first both gets its name and turns an unknown id into a
                // skipped entry instead of an exception.
                var group = send(HttpMethod.Get, $"groups/{groupId}", null, true);
                if (group != null)
                {
                    // Users are keyed by object id, so a user reached through several nested
                    // groups appears once. Each top-level group gets a new visited set, so its
                    // users are gathered independently of the other groups.
                    var users = new Dictionary<Guid, UserDetails>();
                    addGroupMembers(groupId, includeNestedGroups, users, new HashSet<Guid>());
                    result.Add(new GroupWithUsers { Id = groupId, Name = (string)group["displayName"], AllUserLogins = users.Values.ToList() });
                }
            }
            return result;
        }

        private void addGroupMembers(Guid groupId, bool includeNestedGroups, Dictionary<Guid, UserDetails> users, HashSet<Guid> visited)
        {
            // HashSet.Add returns false for a group already walked. This stops cycles, such as A
            // in B in A, and repeated walks of a group nested twice.
            if (!visited.Add(groupId))
            {
                return;
            }

            foreach (var member in getAll<JObject>($"groups/{groupId}/members"))
            {
                var objectId = Guid.Parse((string)member["objectId"]);
                // Members whose objectType is neither User nor Group are skipped. Groups are
                // followed only when nesting is asked for.
                if ((string)member["objectType"] == "User")
                {
                    // Assigning by key lets a later sighting of the same user replace the earlier
                    // one rather than throw.
                    users[objectId] = member.ToObject<UserDetails>();
                }
                else if ((string)member["objectType"] == "Group" && includeNestedGroups)
                {
                    addGroupMembers(objectId, true, users, visited);
                }
            }
        }

        private IEnumerable<Group> getUsersGroups(string email)
        {
            // The objectType filter keeps only groups out of memberOf. The sequence is lazy, and
            // the public callers materialize it with ToList.
            return getAll<JObject>($"users/{Uri.EscapeDataString(email)}/memberOf")
                .Where(o => (string)o["objectType"] == "Group")
                .Select(o => o.ToObject<Group>());
        }

        /// <summary>
        /// Every item of a collection, following Azure AD Graph's next links page by page.
        /// </summary>
        private List<T> getAll<T>(string path)
        {
            var items = new List<T>();
            // Each odata.nextLink is fed back into send as a path, so send prefixes the tenant URL
            // and appends the API version to it. A page without the link gives null, which ends
            // the loop.
            while (path != null)
            {
                var page = send(HttpMethod.Get, path, null);
                items.AddRange(page["value"].ToObject<List<T>>());
                path = (string)page["odata.nextLink"];
            }
            return items;
        }

        private static string odataString(string value)
        {
            // Doubling single quotes keeps the term inside the OData string literal. URL escaping
            // then keeps characters such as & or # from ending the query value; for example, a&b
            // becomes a%26b.
            return Uri.EscapeDataString(value.Replace("'", "''"));
        }

        /// <summary>
        /// Sends one request to the tenant's Azure AD Graph. A failed status is logged and thrown,
        /// except a 404 when notFoundIsNull, which gives null.
        /// </summary>
        private JObject send(HttpMethod method, string path, object body, bool notFoundIsNull = false)
        {
            var url = $"{graphUrl}/{tenantName}/{path}{(path.Contains("?") ? "&" : "?")}{apiVersion}";
            using (var client = new HttpClient())
            using (var message = new HttpRequestMessage(method, url))
            {
                message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                // A token is fetched through getAccessToken for every single request.
                message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", getAccessToken());
                if (body != null)
                {
                    message.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                }

                // Blocking on Result makes the call synchronous, so a transport failure surfaces
                // wrapped in an AggregateException.
                var response = client.SendAsync(message).Result;
                var reply = response.Content.ReadAsStringAsync().Result;
                // The 404 check comes before the success check. When null is allowed, a missing
                // object therefore returns null instead of being logged and thrown.
                if (response.StatusCode == HttpStatusCode.NotFound && notFoundIsNull)
                {
                    return null;
                }
                if (!response.IsSuccessStatusCode)
                {
                    var error = $"AzureADService. {method} {path} failed: {(int)response.StatusCode} {reply}";
                    logger.Error(error);
                    throw new InvalidOperationException(error);
                }

                // A successful call with an empty body, such as a DELETE or PATCH answering 204,
                // gives null.
                return string.IsNullOrWhiteSpace(reply) ? null : JObject.Parse(reply);
            }
        }

        private string getAccessToken()
        {
            // The authority is built from the tenant name on each call.
            var authContext = new AuthenticationContext("https://login.microsoftonline.com/" + tenantName);
            // Run off the request's context, so waiting for the result cannot deadlock it.
            var result = Task.Run(() => authContext.AcquireTokenAsync(graphUrl, new ClientCredential(clientId, key))).Result;
            return result.AccessToken;
        }
    }
}
