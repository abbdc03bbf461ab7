/*
 * Builds and filters a flat list of course participation records, one per person per role on each
 * course site of a Meldevia business app. GetItems and ReloadItems both go through getItems, which
 * checks the caller's rights and then reads the full list from the cache or rebuilds it.
 * getAllMeldeviaCourses pages through the sites, getAllCourseOverviewItems walks each site's
 * attended, signed-up and cancelled roles, and getItem turns principals into items with a
 * department from the directory lookup. The full list is cached per instance and filtered on each
 * call by status, view and date range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DordeVio.Caching;
using DordeVio.Integration.Managers;
using DordeVio.Integration.Objects;
using DordeVio.Integration.Services;
using DordeVio.Models;
using DordeVio.MeldeviaServices;
using DordeVio.MeldeviaServices.Objects;

namespace DordeVio.Managers
{
    public class CourseOverviewManager
    {
        private readonly ILogger logger;
        private readonly ICache caching;
        private readonly MeldeviaService meldeviaService;
        private readonly string spHostUrl;
        private readonly int instanceId;
        private readonly string userToken;
        private readonly WcmStarterSettingsManager stgMng;
        private readonly MeldeviaBusinessAppService businessAppService;
        private readonly IADManager adManager;
        private SiteResult _siteResult;
        private System.Net.Http.HttpRequestMessage request;
        private readonly SitesWithIntegration cmSite;

        /// <summary>
        /// A single duration is shared by the item cache, the site cache and the directory user
        /// lookups in getItem.
        /// </summary>
        public CacheDuration UserCacheDuration => CacheDuration.Medium;

        public CourseOverviewManager(ILogger logger, ICache caching, System.Net.Http.HttpRequestMessage request
            , WcmStarterSettingsManager settingsManager, int instanceId)
        {
            this.logger = logger;
            this.caching = caching;
            this.stgMng = settingsManager;
            this.instanceId = instanceId;
            this.request = request;

            spHostUrl = Utils.GetSPHostUrl(request);
            var spHostUri = new System.Uri(spHostUrl);

            meldeviaService = new MeldeviaService(logger, request);

            businessAppService = new MeldeviaBusinessAppService(logger, caching, meldeviaService);

            // This is null when no integration is configured for the instance, and getItems then
            // throws an ArgumentException instead of listing.
            cmSite = this.stgMng.GetSiteWithIntegration(this.instanceId, "DordeVio");

            adManager = new AzureADManager(logger, caching);
        }


        /// <summary>
        /// Removes both cache entries so the next getItems misses and rebuilds from Meldevia, then
        /// starts that rebuild on a background task. The method returns before the rebuild
        /// finishes, and an exception thrown during it does not reach the caller. Because the
        /// rebuild skips the permission check, no current user is looked up.
        /// </summary>
        public void ReloadItems(int instanceId)
        {
            string allSitesCacheKey = string.Format("allItems:{0}", instanceId);
            string sitesCacheKey = string.Format("MeldeviaBusinessAppSites:{0}", instanceId);

            caching.RemoveFromCache(logger, allSitesCacheKey, true);
            caching.RemoveFromCache(logger, sitesCacheKey, true);

            Task.Run(() =>
            {
                getItems(instanceId, CourseOverviewView.Admin, CourseOverviewItem.ItemStatus.All, false);
            });                    
        }

        public List<CourseOverviewItem> GetItems(int instanceId, CourseOverviewView byView, CourseOverviewItem.ItemStatus byStatus
            , DateTimeOffset? startDate = null, DateTimeOffset? endDate = null)
        {
            return getItems(instanceId, byView, byStatus, true, startDate, endDate);
        }

        public WcmUserInfo GetCurrentUserInfo()
        {
            var stg = stgMng.GetAppSettings(request, "DordeVio");
            string loginName = stg.CurrrentUser.LoginName;
            // The login comes from the app settings of the current request. The user lookup itself
            // is done by CourseDocsManager through GetUserInfo.
            return GetUserInfo(loginName);
        }

        public WcmUserInfo GetUserInfo(string loginName)
        {
            var stg = stgMng.GetAppSettings(request, "DordeVio");
            var courseMngr = new CourseDocsManager(logger, caching, request, stgMng, instanceId);
            return courseMngr.GetUserInfo(loginName, null);
        }
        /// <summary>
        /// When checkPermission is false, currentUser stays null, so matchedByView passes only the
        /// Admin view and any other view returns an empty result.
        /// </summary>
        private List<CourseOverviewItem> getItems(int instanceId, CourseOverviewView byView, CourseOverviewItem.ItemStatus byStatus
            , bool checkPermission = true
            , DateTimeOffset? startDate = null, DateTimeOffset? endDate = null)
        {
            string key = string.Format("allItems:{0}", instanceId);
            var courseOverviewItems = new List<CourseOverviewItem>();

            if (cmSite == null)
            {
                string errMsg = string.Format("Course Management Integration not found. InstanceID:{0}", instanceId);
                logger.Error(errMsg, null);
                throw new ArgumentException(errMsg);
            }

            WcmUserInfo currentUser = null;
            if (checkPermission)
            {
                currentUser = GetCurrentUserInfo();
                // Admin and MyDepartment both need IsAdmin, MyEmployees needs IsManager, and any
                // other view passes. A refused call gets an empty list, not an error.
                if ((byView == CourseOverviewView.Admin && !currentUser.IsAdmin)
                    || (byView == CourseOverviewView.MyDepartment && !currentUser.IsAdmin)
                    || (byView == CourseOverviewView.MyEmployees && !currentUser.IsManager))
                {
                    //access denied
                    return courseOverviewItems;
                }
            }

            // The cached list holds items of every status for all sites, because
            // getAllCourseOverviewItems adds all three roles whatever byStatus is. So every filter
            // combination reuses one build.
            courseOverviewItems = caching.GetFromCache<List<CourseOverviewItem>>(key);
            if (courseOverviewItems == null)
            {
                courseOverviewItems = new List<CourseOverviewItem>();

                // Sites come from a separate cache entry managed by getAllMeldeviaCourses.
                var sites = getAllMeldeviaCourses(instanceId, asAdmin: true);
                foreach (var site in sites.Sites)
                {
                    var items = getAllCourseOverviewItems(cmSite, byStatus, site);
                    courseOverviewItems.AddRange(items);
                }

                caching.AddToCache(key, courseOverviewItems, UserCacheDuration);
            }

            var result = new List<CourseOverviewItem>();
            // Unfiltered shortcut: the Admin view with status All and no dates returns the cached
            // list itself, so callers must not modify it or they alter the cache for everyone.
            if (byStatus != CourseOverviewItem.ItemStatus.All || byView != CourseOverviewView.Admin || startDate.HasValue || endDate.HasValue)
            {
                foreach (var item in courseOverviewItems)
                {
                    // All three tests must pass. For example, SignedUp with MyDepartment keeps
                    // only signed-up items whose department equals the user's.
                    if (matchedByStatus(item, byStatus) 
                        && matchedByView(item, byView, currentUser)
                        && isInDateRange(item, startDate, endDate))
                        result.Add(item);
                }
            }
            else
            {
                result = courseOverviewItems;
            }
            return result;
        }

        private bool matchedByStatus(CourseOverviewItem item, CourseOverviewItem.ItemStatus byStatus)
        {
            return byStatus == CourseOverviewItem.ItemStatus.All || byStatus == item.Status;
        }

        private bool matchedByView(CourseOverviewItem item, CourseOverviewView byView, WcmUserInfo currentUser)
        {
            // The Admin view matches every item. The other views need a current user and match
            // nothing without one.
            bool result = byView == CourseOverviewView.Admin;
            if (!result && currentUser != null) {
                if (byView == CourseOverviewView.MyDepartment)
                {
                    // Both departments must be non-empty, and they are compared ignoring case.
                    result = !string.IsNullOrEmpty(item.Department) && !string.IsNullOrEmpty(currentUser.Department) 
                        && item.Department.Equals(currentUser.Department, StringComparison.OrdinalIgnoreCase);
                }
                else if (byView == CourseOverviewView.MyEmployees)
                {
                    // The item matches when its login is one of the user's direct reports,
                    // compared ignoring case.
                    result = currentUser.DirectReports.Any(loginName => loginName.Equals(item.LoginName, StringComparison.OrdinalIgnoreCase));
                }
            }
            
            return result;
        }
        /// <summary>
        /// Both bounds are exclusive and are tested against the course end date: with start S and
        /// end E, an item ending exactly at S or at E is left out. With no bounds every item
        /// matches, and with one bound only that side is checked.
        /// </summary>
        private bool isInDateRange(CourseOverviewItem item, DateTimeOffset? startDate = null, DateTimeOffset? endDate = null)
        {
            bool result = !startDate.HasValue && !endDate.HasValue;
            if (!result)
            {
                if (startDate.HasValue)
                    result = item.CourseEnddate > startDate;
                if (endDate.HasValue)
                    result = (!startDate.HasValue || result) && item.CourseEnddate < endDate;
            }
            return result;
        }

        /// <summary>
        /// The order of the passes matters. The attended pass fills attendedPrincipalId, and the
        /// signed-up pass uses that list to drop people who attended. A role whose InternalName,
        /// ignoring case, is not on the site adds nothing.
        /// </summary>
        private List<CourseOverviewItem> getAllCourseOverviewItems(SitesWithIntegration cmSite, CourseOverviewItem.ItemStatus byStatus
            , SiteResult site)
        {
            var signupRoleName = cmSite.SignupRoleName;

            var attendedRoleName = cmSite.AttendedRoleName;

            var cancelledRoleName = cmSite.CancelledRoleName;

            

            var courseOverviewItems = new List<CourseOverviewItem>();

            var roleNameByStatus = new Dictionary<CourseOverviewItem.ItemStatus, string>();
            roleNameByStatus.Add(CourseOverviewItem.ItemStatus.Attended, attendedRoleName);
            roleNameByStatus.Add(CourseOverviewItem.ItemStatus.SignedUp, signupRoleName);
            roleNameByStatus.Add(CourseOverviewItem.ItemStatus.Cancelled, cancelledRoleName);
            roleNameByStatus.Add(CourseOverviewItem.ItemStatus.NotAttended, signupRoleName);

            List<int> attendedPrincipalId = new List<int>();

            var attendedRole = site.Roles.FirstOrDefault((r) => r.InternalName.Equals(attendedRoleName, StringComparison.OrdinalIgnoreCase));
            if (attendedRole != null)
            {
                courseOverviewItems.AddRange(getItem(cmSite, site, attendedRole, CourseOverviewItem.ItemStatus.Attended
                    , ref attendedPrincipalId));
            }

            var signedUpRole = site.Roles.FirstOrDefault((r) => r.InternalName.Equals(signupRoleName, StringComparison.OrdinalIgnoreCase));
            if (signedUpRole != null)
            {
                courseOverviewItems.AddRange(getItem(cmSite, site, signedUpRole, CourseOverviewItem.ItemStatus.SignedUp, ref attendedPrincipalId));
            }

            var cancelledRole = site.Roles.FirstOrDefault((r) => r.InternalName.Equals(cancelledRoleName, StringComparison.OrdinalIgnoreCase));
            if (cancelledRole != null)
            {
                courseOverviewItems.AddRange(getItem(cmSite, site, cancelledRole, CourseOverviewItem.ItemStatus.Cancelled, ref attendedPrincipalId));
            }
            return courseOverviewItems;
        }

        /// <summary>
        /// Compares the status text, ignoring case, with the configured completed, draft and
        /// cancelled values in that order. The first match wins, and no match gives NoSet.
        /// </summary>
        private SiteStatus getSiteStatus(SitesWithIntegration cmSite, SiteResult site)
        {
            var statusMetaData = site.Metadata.FirstOrDefault(m => m.Name.Equals(cmSite.StatusMetaDateName, StringComparison.OrdinalIgnoreCase));
            string status = "";
            if (statusMetaData != null && statusMetaData.Value != null)
            {
                status = statusMetaData.Value.ToString();
            }

            SiteStatus res = SiteStatus.NoSet;
            if (status.Equals(cmSite.StatusCompletedValue, StringComparison.OrdinalIgnoreCase))
            {
                res = SiteStatus.Completed;
            }
            else if (status.Equals(cmSite.StatusDraftValue, StringComparison.OrdinalIgnoreCase))
            {
                res = SiteStatus.Draft;            
            }
            else if (status.Equals(cmSite.StatusCancelledValue, StringComparison.OrdinalIgnoreCase))
            {
                res = SiteStatus.Cancelled;
            }


            return res;
        }
        /// <summary>
        /// Draft and cancelled sites yield no items. On a completed site a signed-up person becomes
        /// NotAttended and is dropped if the attended pass already recorded their principal ID.
        /// Example: principal 7 holds both the attended and signup roles on a completed site, so
        /// the attended pass adds an Attended item and records 7, and the signup pass turns 7 into
        /// NotAttended, finds it recorded and skips it. On a site that is not completed, the
        /// signed-up item stays SignedUp and both items are kept.
        /// </summary>
        private List<CourseOverviewItem> getItem(SitesWithIntegration cmSite, SiteResult site, SiteResult.RoleResult role, CourseOverviewItem.ItemStatus status
            , ref List<int> attendedPrincipalId)
        {
            string endDateMetaDateName = cmSite.EndDateMetaDateName;
            string categoryMetaDateName = cmSite.CategoryMetaDateName;
            bool completed = false;


            var items = new List<CourseOverviewItem>();
            var siteStatus = getSiteStatus(cmSite, site);
            completed = siteStatus == SiteStatus.Completed;
            if (siteStatus != SiteStatus.Cancelled
                && siteStatus != SiteStatus.Draft)
            {
                foreach (var p in role.Principals)
                {
                    bool addToResult = true;
                    var item = new CourseOverviewItem()
                    {
                        CourseId = site.Id,
                        CourseName = site.Name,
                        Name = p.DisplayName,
                        LoginName = p.LoginName,
                        Status = status
                    };

                    var enddateMetaData = site.Metadata.FirstOrDefault(m => m.Name.Equals(endDateMetaDateName, StringComparison.OrdinalIgnoreCase));
                    if (enddateMetaData != null && enddateMetaData.Value != null)
                    {
                        // DateTimeOffset.Parse throws on text it cannot read. No catch is shown,
                        // so the exception ends the whole list build in getItems.
                        item.CourseEnddate = DateTimeOffset.Parse(enddateMetaData.Value.ToString());
                    }
                    var categoryMetaData = site.Metadata.FirstOrDefault(m => m.Name.Equals(categoryMetaDateName, StringComparison.OrdinalIgnoreCase));
                    if (categoryMetaData != null && categoryMetaData.Value != null)
                    {
                        item.CourseCategory = categoryMetaData.Value.ToString();
                    }

                    if (completed && status == CourseOverviewItem.ItemStatus.SignedUp)
                    {
                        item.Status = CourseOverviewItem.ItemStatus.NotAttended;
                    }

                    if (status == CourseOverviewItem.ItemStatus.Attended)
                    {
                        attendedPrincipalId.Add(p.PrincipalID);
                    }
                    else if (item.Status == CourseOverviewItem.ItemStatus.NotAttended && attendedPrincipalId.Contains(p.PrincipalID))
                    {
                        addToResult = false;
                    }

                    if (addToResult)
                    {
                        // Each kept item costs one directory lookup by login name, cached for
                        // UserCacheDuration. The department set here is what the MyDepartment view
                        // compares.
                        var user = adManager.GetUser(p.LoginName, UserCacheDuration);
                        item.Department = user.Department;

                        items.Add(item);
                    }
                }
            }
            return items;
        }
        /// <summary>
        /// Fetches sites 100 at a time. The first page is always requested, and only when
        /// TotalCount exceeds 100 are more pages requested, with skip set to the number of sites
        /// collected so far. At most 50 further requests are made, so full pages reach up to 5,100
        /// sites. An empty or null page adds nothing but still counts toward the 50, which bounds
        /// the loop. The combined result is cached, so later item-cache misses skip these calls.
        /// </summary>
        private SitesResult getAllMeldeviaCourses(int instanceID, bool asAdmin)
        {
            string key = string.Format("MeldeviaBusinessAppSites:{0}", instanceId);
            var allSites = caching.GetFromCache<SitesResult>(key);
            if (allSites == null)
            {
                int take = 100;
                int skip = 0;
                int iMax = 50;
                int i = 0;
                allSites = businessAppService.GetMeldeviaBusinessAppSites(instanceID, take, skip, asAdmin);
                if (allSites.TotalCount > take)
                {
                    List<SiteResult> allSiteResults = new List<SiteResult>();
                    allSiteResults.AddRange(allSites.Sites);
                    //upto maximum
                    while (allSiteResults.Count < allSites.TotalCount && i < iMax)
                    {
                        i = i + 1;
                        skip = allSiteResults.Count;
                        SitesResult page = businessAppService.GetMeldeviaBusinessAppSites(instanceID, take, skip, asAdmin);
                        if (page != null && page.Sites.Count() > 0)
                        {
                            allSiteResults.AddRange(page.Sites);
                        }
                    }
                    allSites.Sites = allSiteResults;
                }
                caching.AddToCache(key, allSites, UserCacheDuration);
            }
            return allSites;
        }

        /// <summary>
        /// NoSet covers sites with no matching status. They are not excluded like Draft or
        /// Cancelled, and their signed-up people stay SignedUp.
        /// </summary>
        public enum SiteStatus
        {
            NoSet,
            Completed,
            Cancelled,
            Draft
        }
    }
}
