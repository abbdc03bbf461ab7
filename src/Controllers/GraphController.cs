/*
 * Serves suggested colleagues for a user by calling the Microsoft Graph people API with an
 * app-only token and reshaping each result into a PhoneBookPerson. GetSuggestedPeople first
 * obtains a token through GetGraphToken, which uses the client credentials in appSettings. It then
 * queries the user's relevant people, filtered to organization users, and deserializes the
 * response into the private Graph classes. Those classes mirror only the fields the query selects;
 * PhoneBookPerson is the shape returned to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Results;
using System.Configuration;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Newtonsoft.Json;
using DordeVio;

namespace DordeVio.Controllers
{
    [RoutePrefix("api/Graph")]
    public class GraphController : ApiController
    {
        private const string graphUrl = "https://graph.microsoft.com/";

        /// <summary>
        /// Output shape for one person; AccountName and Path are built from Graph values, while
        /// most other fields are copied across.
        /// </summary>
        public class PhoneBookPerson
        {
            public Guid Id { get; set; }
            public string AccountName { get; set; }
            public string PreferredName { get; set; }
            public string JobTitle { get; set; }
            public string Department { get; set; }
            public string OfficeLocation { get; set; }
            public string AboutMe { get; set; }
            public string ImAddress { get; set; }
            public string WorkEmail { get; set; }
            public string WorkPhone { get; set; }
            public string MobilePhone { get; set; }
            public string Path { get; set; }
        }

        [HttpGet]
        [Route("SuggestedPeople")]
        public async Task<JsonResult<List<PhoneBookPerson>>> GetSuggestedPeople([FromUri]string userPrincipalName)
        {
            
            // A fresh token is requested on every call; nothing here caches it.
            string accessToken = await GetGraphToken();

            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("bearer", accessToken);

                // The filter keeps only people who are organization users, the select list limits
                // the payload to the fields mapped below, and top=5 caps the result at five
                // people.
                var query = $"v1.0/users/{userPrincipalName}/people" +
                    "?$filter=personType/class eq 'Person' and personType/subclass eq 'OrganizationUser'" +
                    "&$select=id,displayName,jobTitle,department,officeLocation,userPrincipalName,imAddress,scoredEmailAddresses,phones" +
                    "&$top=5";
                var response = await client.GetAsync(graphUrl + query);
                // Any non-success status skips the mapping and falls through to returning null
                // instead of a JSON result.
                if (response.IsSuccessStatusCode)
                {
                    var responseContent = await response.Content.ReadAsStringAsync();
                    var personsResponse = JsonConvert.DeserializeObject<GraphPersonResponse>(responseContent);
                    // WorkEmail takes the address with the highest RelevanceScore; for example,
                    // scores 3.5 and 12.0 pick the 12.0 address. WorkPhone and MobilePhone take
                    // the first phone of type "business" and "mobile", and are null if there is
                    // none. AccountName prefixes the principal name with the SharePoint claims
                    // encoding used for membership logins. AboutMe is always empty.
                    var people = (personsResponse?.Value).Select(x => new PhoneBookPerson()
                    {
                        Id = x.Id,
                        AccountName = "i:0#.f|membership|" + x.UserPrincipalName,
                        PreferredName = x.DisplayName,
                        JobTitle = x.JobTitle,
                        Department = x.Department,
                        OfficeLocation = x.OfficeLocation,
                        AboutMe = string.Empty,
                        ImAddress = x.ImAddress,
                        WorkEmail = x.ScoredEmailAddresses.OrderByDescending(y => y.RelevanceScore).FirstOrDefault()?.Address,
                        WorkPhone = x.Phones.FirstOrDefault(y => y.Type == "business")?.Number,
                        MobilePhone = x.Phones.FirstOrDefault(y => y.Type == "mobile")?.Number,
                        Path = "https://eur.delve.office.com/?u=" + x.Id.ToString()
                    }).ToList();

                    // DefaultContractResolver keeps property names exactly as declared, so the
                    // client gets keys such as PreferredName even if the global formatter uses
                    // another naming rule.
                    return Json(people, new JsonSerializerSettings()
                    {
                        ContractResolver = new Newtonsoft.Json.Serialization.DefaultContractResolver()
                    });
                }
            }

            return null;
        }

        /// <summary>
        /// Client-credentials flow: the app id and key from appSettings are sent to the tenant's
        /// authority, requesting a token for the Graph resource, so calls run as the application
        /// rather than as a signed-in user.
        /// </summary>
        private async Task<string> GetGraphToken()
        {
            string tenant = ConfigurationManager.AppSettings["AzureTenantName"];
            string clientId = ConfigurationManager.AppSettings["AzureADClientID"];
            string appKey = ConfigurationManager.AppSettings["AzureADKey"];
            ClientCredential creds = new ClientCredential(clientId, appKey);

            AuthenticationContext authContext = new AuthenticationContext("https://login.microsoftonline.com/" + tenant);
            var result = await authContext.AcquireTokenAsync(graphUrl, creds);

            return result.AccessToken;
        }

        /// <summary>
        /// Newtonsoft matches JSON names without regard to case, so the response's lower-case
        /// "value" and person fields bind to these properties.
        /// </summary>
        private class GraphPersonResponse
        {
            public List<GraphPerson> Value { get; set; }
        }
        private class GraphPerson
        {
            public Guid Id { get; set; }
            public string UserPrincipalName { get; set; }
            public string DisplayName { get; set; }
            public string JobTitle { get; set; }
            public string Department { get; set; }
            public string OfficeLocation { get; set; }
            public string ImAddress { get; set; }
            public List<ScoredEmailAddress> ScoredEmailAddresses { get; set; }
            public List<Phone> Phones { get; set; }
        }
        /// <summary>
        /// RelevanceScore decides which address becomes WorkEmail.
        /// </summary>
        private class ScoredEmailAddress
        {
            public string Address { get; set; }
            public float RelevanceScore { get; set; }
        }
        /// <summary>
        /// Type is compared with "business" and "mobile" exactly, including case.
        /// </summary>
        private class Phone
        {
            public string Type { get; set; }
            public string Number { get; set; }
        }

    }
}
