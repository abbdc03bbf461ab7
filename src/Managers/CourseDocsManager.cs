/*
 * Lists the documents attached to a course from a SharePoint list and works out the current user's
 * admin and manager flags from Azure AD, caching both. The constructor resolves the integration
 * site for the instance once, and every document method depends on it: when it is missing they log
 * an error and return an empty list or false. Document lists are fetched with a CAML query through
 * SPListManager, get a file-type icon, and are cached per course id. DeleteFile removes a list
 * item and then calls FilesChanged, which drops the cached list and reloads it on a background
 * task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.SharePoint.Client;
using System.Web;
using DordeVio.Caching;
using DordeVio.Integration.Managers;
using DordeVio.Integration.Objects;
using DordeVio.Models;

namespace DordeVio.Managers
{
    public class CourseDocsManager
    {
        /// <summary>
        /// Module id used both to look up the integration site and to read app settings for the
        /// current user.
        /// </summary>
        private const string CustomModuleId = "DordeVio";
        private const string WcmUserInfoCachePrefix = "wcmsUserInfo";
        private const string wcmsCourseDocsCachePrefix = "coursedocs";

        private readonly ILogger logger;
        private readonly ICache caching;
        private readonly WcmStarterSettingsManager stgMng;
        private readonly int instanceId;
        private HttpRequestMessage request;
        private readonly SitesWithIntegration cmSite;
        private readonly string spHostUrl;
        private readonly IADManager adManager;

        /// <summary>
        /// Lifetime for cached user records and for the AD group, user and direct-report lookups
        /// made while building them.
        /// </summary>
        public CacheDuration UserCacheDuration => CacheDuration.Medium;
        /// <summary>
        /// Cached document lists live this long unless FilesChanged replaces them earlier.
        /// </summary>
        private readonly CacheDuration cacheDuration = CacheDuration.VeryLong;
        /// <summary>
        /// Caps each CAML query, so a course only shows this many of its most recently modified
        /// documents.
        /// </summary>
        private readonly int rowLimit = 100;

        public CourseDocsManager(ILogger logger, ICache caching, HttpRequestMessage request, WcmStarterSettingsManager settingsManager,
            int instanceId)
        {
            this.logger = logger;
            this.caching = caching;
            this.stgMng = settingsManager;
            this.instanceId = instanceId;
            this.request = request;
            // The SharePoint host URL is taken from the request once and used as the base of every
            // list URL built here.
            this.spHostUrl = MeldeviaServices.Utils.GetSPHostUrl(request);
            // May be null when no site is configured for this instance and module; isValid and
            // GetUserInfo check for that.
            this.cmSite = this.stgMng.GetSiteWithIntegration(this.instanceId, CustomModuleId);

            this.adManager = new AzureADManager(logger, this.caching);
        }

        /// <summary>
        /// On a cache miss, queries SharePoint and caches the result; the cached value is never
        /// null.
        /// </summary>
        public List<CourseDocument> GetCourseDocuments(string courseid)
        {
            var cacheKey = getDocsCacheKey(courseid);
            List<CourseDocument> docs = caching.GetFromCache<List<CourseDocument>>(cacheKey);

            if (docs == null)
            {
                if (isValid(cmSite, "GetCourseDocuments", courseid))
                {
                    docs = getDocumentsCAML(cmSite, courseid, rowLimit);
                }
                else
                {
                    // An empty list is cached as well, so a missing site keeps returning no
                    // documents until the entry expires or FilesChanged replaces it.
                    docs = new List<CourseDocument>();
                }

                caching.AddToCache(cacheKey, docs, cacheDuration);
            }

            return docs;
        }

        /// <summary>
        /// Returns true only after the delete request has run; a failure in ExecuteQueryRetry comes
        /// out as an exception instead of false.
        /// </summary>
        public bool DeleteFile(string courseid, int itemId)
        {
            bool result = false;

            if (isValid(cmSite, "DeleteFile", courseid))
            {
                SPListManager listmgr = new SPListManager();
                // The list URL is the host URL joined to the site's relative list path, matching
                // the one used by getDocumentsCAML, so both hit the same cached list id.
                string listUrl = $"{spHostUrl}/{cmSite.CamlListWebUrl}";
                using (ClientContext clientContext = new MeldeviaServices.MeldeviaClientContextFactory().GetClientContext(spHostUrl, new MeldeviaServices.MeldeviaSharePointAccess(request)))
                {
                    List list = listmgr.GetList(clientContext, listUrl);

                    var item = list.GetItemById(itemId);
                    // DeleteObject only queues the change; nothing is sent until ExecuteQueryRetry
                    // runs.
                    item.DeleteObject();

                    clientContext.ExecuteQueryRetry(10, 500, "ISV|MELDEVIA|DORDEVIO/1.0");
                    result = true;

                    // Refreshes the course's cached list so the deleted file stops being shown.
                    FilesChanged(courseid);
                }
            }

            return result;
        }

        /// <summary>
        /// Removing the key first makes any read before the reload finishes fall through to a fresh
        /// query in GetCourseDocuments. The reload runs on a thread-pool task and this method
        /// returns without waiting for it.
        /// </summary>
        public void FilesChanged(string courseid)
        {
            string cacheKey = getDocsCacheKey(courseid);
            caching.RemoveFromCache(logger, cacheKey, false);
            Task.Run(() => {
                var docs = getDocumentsCAML(cmSite, courseid, rowLimit);
                // AddOrUpdateCache is used because GetCourseDocuments may already have stored an
                // entry while the task was running.
                caching.AddOrUpdateCache(cacheKey, docs, cacheDuration);
                return;
            });
        }

        public WcmUserInfo GetCurrentUserInfo()
        {
            // Takes the login name of the request's current user from the module's app settings.
            var loginName = stgMng.GetAppSettings(request, CustomModuleId).CurrrentUser.LoginName;
            return GetUserInfo(loginName);

        }

        /// <summary>
        /// Builds a user record cached under the login name. When no user object is passed, the
        /// request's current user from app settings is used to build it, while the admin and
        /// directory data are looked up by loginName.
        /// </summary>
        public WcmUserInfo GetUserInfo(string loginName, MeldeviaUser currentMeldeviaUser = null)
        {
            if (string.IsNullOrWhiteSpace(loginName))
            {
                throw new ArgumentNullException(nameof(loginName));
            }

            // For example, login "a@b" gives the key "wcmsUserInfo:a@b".
            var cacheKey = $"{WcmUserInfoCachePrefix}:{loginName}";
            var user = caching.GetFromCache<WcmUserInfo>(cacheKey);

            if (user == null)
            {
                if (currentMeldeviaUser == null)
                {
                    currentMeldeviaUser = stgMng.GetAppSettings(request, CustomModuleId).CurrrentUser;
                }

                user = new WcmUserInfo(currentMeldeviaUser);

                if (cmSite != null)
                {
                    // Admin rights come from membership of the site's admin AD group; the group
                    // lookup is itself cached for UserCacheDuration.
                    var adminGr = adManager.GetGroupWithUsers(cmSite.GetAdminADGroupName(), UserCacheDuration);
                    if (adminGr != null)
                    {
                        // The principal name is compared to loginName without regard to case. If
                        // the group cannot be loaded, IsAdmin keeps whatever value the WcmUserInfo
                        // constructor gave it.
                        user.IsAdmin = adminGr.Users.Any(u=>u.PrincipalName.Equals(loginName, StringComparison.OrdinalIgnoreCase));
                    }
                }
                else
                {
                    user.IsAdmin = false;
                }

                var aduser = adManager.GetUser(loginName, UserCacheDuration);

                if(aduser!=null)
                {
                    IEnumerable<UserDetails> dir = adManager.GetDirectReports(aduser.Id, UserCacheDuration);
                    // A user counts as a manager when they have at least one direct report.
                    // DirectReports stays null when the lookup returns null, and is an empty list
                    // when there are no reports.
                    user.IsManager = dir != null && dir.Count() > 0;
                    user.DirectReports = dir?.Select(ud => ud.userPrincipalName).ToList();
                    user.Department = aduser.Department;
                }

                // The whole record, flags included, is reused until it expires, so changes in AD
                // group membership show up only after that.
                caching.AddToCache(cacheKey, user, UserCacheDuration);
            }

            return user;
        }


        private string getDocsCacheKey(string courseid)
        {
            // For example, course id "C1" gives "coursedocs:C1".
            return $"{wcmsCourseDocsCachePrefix}:{courseid}";
        }

        /// <summary>
        /// Runs the CAML query against the site's list, turns each row into a CourseDocument and
        /// then sets icons. Returns an empty list when SPListManager returns no items.
        /// </summary>
        private List<CourseDocument> getDocumentsCAML(SitesWithIntegration cmSite, string courseid, int rowLimit)
        {
            string camlQuery = buildCamlQuery(courseid, rowLimit, cmSite.CourseDocIdFieldName, cmSite.CourseDocNameFieldName);

            var result = new List<CourseDocument>();
            SPListManager listmgr = new SPListManager();
            string listUrl = $"{spHostUrl}/{cmSite.CamlListWebUrl}";
            using (ClientContext clientContext = new MeldeviaServices.MeldeviaClientContextFactory().GetClientContext(spHostUrl, new MeldeviaServices.MeldeviaSharePointAccess(request)))
            {

                var items = listmgr.GetItems(clientContext, listUrl, camlQuery);

                if (items != null)
                {
                    foreach (var i in items)
                    {
                        CourseDocument doc = new CourseDocument();
                        // Mapping from list fields to document properties is done by
                        // CourseDocument.FillFromRow.
                        doc.FillFromRow(i);
                        result.Add(doc);
                    }
                }
            }

            return createWopiUrl(result, listUrl);
        }

        /// <summary>
        /// The caller name and course id are written into the error so the log shows which
        /// operation found no site.
        /// </summary>
        private bool isValid(SitesWithIntegration cmSite, string caller, string courseId)
        {
            bool result = cmSite != null;
            if (!result)
            {
                logger.Error($"{caller} course id:{courseId}. Site with integration is not found. Instance ID:{instanceId}. Check custom module administration.");
            }

            return result;
        }


        /// <summary>
        /// Only sets Icon, using the document's lower-cased file type, and returns the same list.
        /// FileType must not be null, since ToLower is called on it.
        /// </summary>
        private List<CourseDocument> createWopiUrl(List<CourseDocument> docs, string siteUrl)
        {
            foreach (var doc in docs)
            {
                var ft = doc.FileType.ToLower();

                switch (ft)
                {
                    // For example, a type of "CSV" becomes "csv" and gets the Excel icon, the same
                    // as xlsx and xls.
                    case "xlsx": case"xls": case "csv":
                        {
                            doc.Icon = "/_layouts/15/images/icxlsx.png";
                            break;
                        }
                    case "xlsb":
                        {
                            doc.Icon = "/_layouts/15/images/icxlsb.png";
                            break;
                        }
                    case "docx":
                        {
                            doc.Icon = "/_layouts/15/images/icdocx.png";
                            break;
                        }
                    case "doc":
                        {
                            doc.Icon = "/_layouts/15/images/icdoc.png";
                            break;
                        }
                    case "pptx":
                        {
                            doc.Icon = "/_layouts/15/images/icpptx.png";
                            break;
                        }
                    case "pdf":
                        {
                            doc.Icon = "/_layouts/15/images/icpdf.png";
                            break;
                        }
                    case "txt":
                        {
                            doc.Icon = "/_layouts/15/images/ictxt.gif";
                            break;
                        }
                    case "png":
                        {
                            doc.Icon = "/_layouts/15/images/icpng.gif";
                            break;
                        }
                    case "gif":
                        {
                            doc.Icon = "/_layouts/15/images/icgif.gif";
                            break;
                        }
                    case "tif":
                        {
                            doc.Icon = "/_layouts/15/images/ictif.gif";
                            break;
                        }
                    case "jpg":
                    case "jpeg":
                        {
                            doc.Icon = "/_layouts/15/images/icjpg.gif";
                            break;
                        }
                    case "msg":
                        {
                            doc.Icon = "/_layouts/15/images/icmsg.gif";
                            break;
                        }
                    case "html":
                    case "htm":
                        {
                            doc.Icon = "/_layouts/15/images/ichtm.gif";
                            break;
                        }
                    // Any type not listed, including an empty one, gets the generic icon.
                    default:
                        {
                            doc.Icon = "/_layouts/15/images/icgen.gif";
                            break;
                        }
                }
            }

            return docs;
        }

        /// <summary>
        /// Builds a CAML view that matches items whose course id field equals the course id, newest
        /// first.
        /// </summary>
        string buildCamlQuery(string courseid, int rowLimit, string idField, string nameField)
        {
            // RecursiveAll also returns items in subfolders. The course id is XML-escaped with
            // SecurityElement.Escape so characters such as < or & cannot break the query XML.
            string camlQuery = $@"<View Scope='RecursiveAll'>
                            <Query>
                                <Where>
                                  <Eq>
                                     <FieldRef Name='{idField}' />
                                     <Value Type='Text'>{System.Security.SecurityElement.Escape(courseid)}</Value>
                                  </Eq>
                               </Where>                                
                             <OrderBy>
                                <FieldRef Name='Modified' Ascending='FALSE' />
                            </OrderBy>
                            </Query>
                                <RowLimit>{rowLimit}</RowLimit>
                                <ViewFields>
                                  <FieldRef Name='{SPListManager.SpFields.FileName}' />
                                  <FieldRef Name='{SPListManager.SpFields.Title}' />
                                  <FieldRef Name='{idField}' />";

            // The course name field is optional per site and is only added to ViewFields when one
            // is configured.
            if (!string.IsNullOrWhiteSpace(nameField))
            {
                camlQuery += $@"                         <FieldRef Name='{nameField}' />";
            }
            camlQuery +=
                $@"        <FieldRef Name='{SPListManager.SpFields.Id}' />
                                  <FieldRef Name='{SPListManager.SpFields.Created}' />
                                  <FieldRef Name='{SPListManager.SpFields.Author}' />
                                  <FieldRef Name='{SPListManager.SpFields.Modified}' />
                                  <FieldRef Name='{SPListManager.SpFields.Editor}' />
                                  <FieldRef Name='{SPListManager.SpFields.Url}' />
                                  <FieldRef Name='{SPListManager.SpFields.DocIcon}' />
                                </ViewFields>
                            </View>";

            return camlQuery;
        }
    }
}
