/*
 * Bridges course-management and project business apps to the Meldevia services. It handles
 * mail-sending and role-change events for course sites, lists business-app instances, and starts
 * project, SharePoint-site and installation work whose progress is polled by process ID. The two
 * event handlers follow the same path: load the site as admin through GetMeldeviaBusinessAppSite,
 * read the integration settings for the site's instance, find the signup and cancelled roles by
 * internal name, then move principals between those roles. Most other public methods pass straight
 * through to MeldeviaBusinessAppService. GetCourseManagementInstances adds a shared cache, and
 * GetInstanceId builds on that cached list.
 */
using System;
using System.Net.Http;
using System.Linq;
using DordeVio.MeldeviaServices;
using DordeVio.Managers;
using DordeVio.Integration.Objects;
using DordeVio.Domain;
using DordeVio.Integration.Services;
using DordeVio.Models;
using DordeVio.MeldeviaServices.Objects;
using DordeVio.Caching;

namespace DordeVio.Integration.Managers
{
    /// <summary>
    /// Bridges course-management and project business apps to the Meldevia services for one
    /// request. An instance caches the first site it loads, so it serves a single site and should
    /// not be reused across sites.
    /// </summary>
    public class MeldeviaBusinessAppManager
    {
        readonly ILogger logger;
        /// <summary>
        /// The site wrapper and the business-app service both wrap this one service, so every call
        /// from this instance uses the same request context.
        /// </summary>
        readonly MeldeviaService meldeviaService;
        readonly MeldeviaSite meldeviaSite;
        /// <summary>
        /// GetInstanceId matches course-management instance URLs against this value.
        /// </summary>
        readonly string spHostUrl;
        private readonly int instanceId;
        readonly WcmStarterSettingsManager stgMng;
        readonly MeldeviaBusinessAppService businessAppService;
        /// <summary>
        /// Filled with the first non-null site loaded and never cleared afterwards.
        /// </summary>
        private SiteResult _siteResult;
        readonly ICache caching;

        /// <summary>
        /// The service, site wrapper and business-app service are built from this request, so calls
        /// run with the caller's SharePoint context. The instanceId passed in is used only by
        /// CreateMeldeviaProject.
        /// </summary>
        public MeldeviaBusinessAppManager(ILogger logger, ICache caching, HttpRequestMessage request, WcmStarterSettingsManager settingsManager, int instanceId)
        {
            this.logger = logger;
            this.caching = caching;
            this.stgMng = settingsManager;
            this.instanceId = instanceId;

            spHostUrl = Utils.GetSPHostUrl(request);

            meldeviaService = new MeldeviaService(logger, request);
            meldeviaSite = new MeldeviaSite(meldeviaService);
            businessAppService = new MeldeviaBusinessAppService(logger, caching, meldeviaService);
        }

        /// <summary>
        /// Re-sends the original signup or cancel calendar invite to each participant in a
        /// course-management mail event. It keeps the cancelled role in step with the action: a
        /// signup takes the participant out of that role and a cancel puts them in.
        /// </summary>
        public void SendOriginalCalendarInvite(CourseManagementMailSendingEventArgs args, HttpRequestMessage request )
        {
            
            // A missing ActionType is handled like missing args: it is logged and the event is
            // ignored.
            if (args == null || string.IsNullOrWhiteSpace(args.ActionType))
            {
                logger.Error("CourseManagementMailSendingEvent called with no args!");
                return;
            }

            // Three action types count as a signup and only "cancel" counts as a cancel, all
            // compared ignoring case. For example, "SignupOthers" is a signup, while any other
            // value falls into the unsupported branch below.
            bool isSignupAction = args.ActionType.Equals("signup", StringComparison.OrdinalIgnoreCase) 
                                || args.ActionType.Equals("signupOthers", StringComparison.OrdinalIgnoreCase)
                                || args.ActionType.Equals("autoSignupFromWaitingList", StringComparison.OrdinalIgnoreCase);
            bool isCancelAction = args.ActionType.Equals("cancel", StringComparison.OrdinalIgnoreCase);

            if ( !isSignupAction && !isCancelAction)
            {
                logger.Error(string.Format("CourseManagementMailSendingEvent action:{0} not supported!", args.ActionType));
                return;
            }
            // Built before the try so the warning below and the final catch can log the same
            // summary of the event.
            string argsString = string.Format("CourseManagementMailSendingEventArgs=> actionType:{0} siteId:{1} includePeopleOnWaitingList:{2} detailPageUrl:{3}", args.ActionType, args.SiteId, args.IncludePeopleOnWaitingList, args.DetailPageUrl);

            // With no participants there is nothing to send or move, so the event ends with a
            // warning rather than an error.
            if (args.ParticipantsToNotify == null || args.ParticipantsToNotify.Count() == 0)
            {
                logger.Warn(string.Format("CourseManagementMailSendingEvent called with no participantsToNotify. args:{0}", argsString));
                return;
            }

            try
            {
                logger.Info(string.Format("CourseManagementMailSendingEvent. {0}", argsString));
                stgMng.GetModuleSettingsObject("DordeVio");
                bool asAdmin = true;

                // The site is loaded with admin access. Because the site is cached per instance, a
                // second call on this manager with a different SiteId still sees the first site.
                SiteResult siteResult = GetMeldeviaBusinessAppSite(args.SiteId, asAdmin);

                // Integration settings are keyed by the site's instance ID, not by the course site
                // ID. Without them no invite is sent and an error is logged.
                SitesWithIntegration integrationSite = stgMng.GetSiteWithIntegration(siteResult.Instance.Id, "DordeVio");
                if (integrationSite != null)
                {
                    string emailTemplate = string.Empty;
                    string calendarTemplate = string.Empty;
                    string calendarTemplateCancel = string.Empty;
                    int instanceIDLogging = siteResult.Instance.Id;
                    // Looked up once for all participants. If CancelledRoleName matches no role's
                    // internal name this stays null, and then only invites are sent, with no role
                    // changes.
                    SiteResult.RoleResult cancelledRoleResult = siteResult.Roles.FirstOrDefault(r => r.InternalName.Equals(integrationSite.CancelledRoleName, StringComparison.OrdinalIgnoreCase));

                    // Each participant is handled independently: the resend wrappers return false
                    // instead of throwing, and each role change has its own catch. An exception
                    // elsewhere in the loop, such as reading SharePointWebId.Value on a site
                    // without a web ID, goes to the outer catch and skips the remaining
                    // participants.
                    foreach (PrincipalDto participant in args.ParticipantsToNotify)
                    {
                        if (isSignupAction)
                        {
                            
                            Exception exception;
                            // The role change below runs whether or not the invite was sent. The
                            // exception stays null when the service returned false without
                            // throwing, which is why the message falls back to empty.
                            if ( !ResendSignupCalInvite(siteResult.SharePointWebId.Value, integrationSite.DefaultPageUrl, participant.LoginName, emailTemplate, calendarTemplate, out exception))
                            {
                                string exceptionMessage = exception != null ? exception.Message : "";
                                logger.Error(string.Format("CourseManagementMailSendingEvent. Could not send original signup invite for siteID:{0} for user:{1}. instanceID:{2} Message:{3}", args.SiteId, participant.LoginName, instanceIDLogging, exceptionMessage));
                            }

                            if (cancelledRoleResult != null)
                            {
                                try
                                {
                                    RemovePrincipalFromRole(args.SiteId, cancelledRoleResult.Id, participant.PrincipalID);
                                }
                                catch (Exception ex)
                                {
                                    // Logged at Info level, unlike the Error logged when the
                                    // cancel branch cannot add the participant to the role.
                                    logger.Info(string.Format("CourseManagementMailSendingEvent. Signup invite send. Could not remove from Cancel role. for user:{0}. instanceID:{1}. Message:{2}", participant.LoginName, instanceIDLogging, ex.Message));
                                }
                            }
                        }
                        else if (isCancelAction)
                        {
                            Exception exception;
                            if (!ResendCancelSignupCalInvite(siteResult.SharePointWebId.Value, integrationSite.DefaultPageUrl, participant.LoginName, emailTemplate, calendarTemplateCancel, out exception))
                            {
                                string exceptionMessage = exception != null ? exception.Message : "";
                                logger.Error(string.Format("CourseManagementMailSendingEvent. Could not send original cancel signup invite for siteID:{0} for user:{1}. instanceID:{2} Message:{3}", args.SiteId, participant.LoginName, instanceIDLogging, exceptionMessage));
                            }
                            if (cancelledRoleResult != null)
                            {
                                try
                                {
                                    // On a cancel, the participant is added to the cancelled role.
                                    AddPrincipalToRole(args.SiteId, cancelledRoleResult.Id, participant);
                                }
                                catch (Exception ex)
                                {
                                    logger.Error(string.Format("CourseManagementMailSendingEvent. Could not add user {0} to Cancel role roleid:{1}. instanceID:{2} Message:{3}", participant.LoginName, cancelledRoleResult.Id, instanceIDLogging, ex.Message));
                                }
                            }
                        }
                    }
                }
                else
                {
                    logger.Error(string.Format("CourseManagementMailSendingEvent. Integration with Instance:{0} not found. SignupRoleName:{1}", siteResult.Instance.Id, null));
                }
            }
            catch (Exception ex)
            {
                logger.Error(string.Format("CourseManagementMailSendingEvent. Error when executing BusinessAppSiteRolesUpdated! {0}", argsString), ex);
            }
        }

        /// <summary>
        /// Handles a role change on a course site. Adding a principal to the signup role removes
        /// them from the cancelled role, and removing them from the signup role adds them to the
        /// cancelled role. Changes to any other role, or on sites without a matching cancelled
        /// role, leave everything as it is.
        /// </summary>
        public void UpdateBusinessAppSiteRoles(BusinessAppSiteRolesUpdatedEventArgs args, HttpRequestMessage request)
        {
            // Site IDs below 1 are treated as missing arguments.
            if ( args == null || args.SiteId < 1)
            {
                logger.Error("BusinessAppSiteRolesUpdated called with no args!");
                return;
            }

            // The action must be "Add" or "Remove", ignoring case; anything else is logged and
            // ignored.
            bool isAddAction = args.Action.Equals("Add", StringComparison.OrdinalIgnoreCase);
            bool isRemoveAction = args.Action.Equals("Remove", StringComparison.OrdinalIgnoreCase);

            if ( !isAddAction && !isRemoveAction)
            {
                logger.Error(string.Format("BusinessAppSiteRolesUpdated action:{0} not supported!", args.Action));
                return;
            }
            string argsString = string.Format("BusinessAppSiteRolesUpdatedEventArgs=> Action:{0} RoleId:{1} SiteId:{2} LoginName:{3}", args.Action, args.RoleId, args.SiteId, args.Principal.LoginName);

            try
            {
                logger.Info(string.Format("BusinessAppSiteRolesUpdated. {0}", argsString));
                stgMng.GetModuleSettingsObject("DordeVio");
                bool asAdmin = true;

                SiteResult siteResult = GetMeldeviaBusinessAppSite(args.SiteId, asAdmin);

                SitesWithIntegration integrationSite = stgMng.GetSiteWithIntegration(siteResult.Instance.Id, "DordeVio");
                // A blank SignupRoleName is handled the same as missing integration settings,
                // because the signup role decides whether the event matters at all.
                if (integrationSite != null && !string.IsNullOrWhiteSpace(integrationSite.SignupRoleName))
                {
                    int instanceIDLogging = siteResult.Instance.Id;


                    // Both roles are found by internal name, ignoring case; if names repeat, the
                    // first match wins.
                    SiteResult.RoleResult signupRoleResult = siteResult.Roles.FirstOrDefault(r => r.InternalName.Equals(integrationSite.SignupRoleName, StringComparison.OrdinalIgnoreCase));
                    SiteResult.RoleResult cancelledRoleResult = siteResult.Roles.FirstOrDefault(r => r.InternalName.Equals(integrationSite.CancelledRoleName, StringComparison.OrdinalIgnoreCase));
                    if (signupRoleResult != null)
                    {
                        // Trace with signup role Id 7 and cancelled role Id 9: an Add event for
                        // RoleId 7 removes the principal from role 9, and a Remove event for
                        // RoleId 7 adds them to role 9. Any event for RoleId 9 or another role
                        // does nothing.
                        if (signupRoleResult.Id == args.RoleId && cancelledRoleResult != null)
                        {
                            if (isAddAction)
                            {
                                try
                                {
                                    RemovePrincipalFromRole(args.SiteId, cancelledRoleResult.Id, args.Principal.PrincipalID);
                                }
                                catch (Exception ex)
                                {
                                    logger.Info(string.Format("BusinessAppSiteRolesUpdated. Signup invite send. Could not remove from Cancel role. for user:{0}. instanceID:{1}. Message:{2}", args.Principal.LoginName, instanceIDLogging, ex.Message));
                                }
                            }
                            else if (isRemoveAction)
                            {
                                try
                                {
                                    AddPrincipalToRole(args.SiteId, cancelledRoleResult.Id, args.Principal);
                                }
                                catch (Exception ex)
                                {
                                    logger.Error(string.Format("BusinessAppSiteRolesUpdated. Could not add user {0} to Cancel role roleid:{1} for user:{2}. instanceID:{3} Message:{4}", args.Principal.LoginName, cancelledRoleResult.Id, args.Principal.LoginName, instanceIDLogging, ex.Message));
                                }
                            }
                        }
                    }
                    else
                    {
                        logger.Error(string.Format("BusinessAppSiteRolesUpdated. Participants role:{0} not found for course:{1}!", integrationSite.SignupRoleName, siteResult.Name));
                    }
                }
                else
                {
                    // The message shows the integration's instance name when settings exist but
                    // SignupRoleName is blank, and the site's instance ID when no settings were
                    // found.
                    logger.Error(string.Format("BusinessAppSiteRolesUpdated. Integration with Instance:{0} not found. SignupRoleName:{1}", integrationSite != null ? integrationSite.InstanceName : siteResult.Instance.Id.ToString(), integrationSite != null ? integrationSite.SignupRoleName : null));
                }
            }
            catch (Exception ex)
            {
                logger.Error(string.Format("BusinessAppSiteRolesUpdated. Error when executing BusinessAppSiteRolesUpdated! {0}", argsString), ex);
            }
        }
        public BusinessAppResult GetMeldeviaProjectInstances()
        {
            // Not cached, unlike the course-management list below.
            return businessAppService.GetBusinessAppInstances(MeldeviaBusinessAppService.BusinessApps.ProjectSpace);
        }
        public BusinessAppResult GetCourseManagementInstances()
        {
            // The enum formats by name, which gives a key like "instances:CourseManagement". The
            // entry lives in the shared ICache, so anything using the same cache reuses the list
            // for CacheDuration.Long.
            string cacheKey = string.Format("instances:{0}", MeldeviaBusinessAppService.BusinessApps.CourseManagement);
            var result = caching.GetFromCache<BusinessAppResult>(cacheKey);
            if ( result == null)
            {
                result = businessAppService.GetBusinessAppInstances(MeldeviaBusinessAppService.BusinessApps.CourseManagement);
                caching.AddToCache<BusinessAppResult>(cacheKey, result, CacheDuration.Long);
            }
            return result;
        }
        /// <summary>
        /// Returns the ID of the first course-management instance whose Url starts with this
        /// request's host URL (ignoring case), or 0 when none matches. Because this is a prefix
        /// test, an instance URL that extends the host URL also matches.
        /// </summary>
        public int GetInstanceId()
        {
            int instanceId = 0;
            var businessAppResult = GetCourseManagementInstances();
            var result = businessAppResult.Instances.FirstOrDefault(i => i.Url.StartsWith(spHostUrl, StringComparison.OrdinalIgnoreCase));
            if ( result != null)
            {
                instanceId = result.Id;
            }
            return instanceId;
        }
        /// <summary>
        /// Exposes the wrapper built over this manager's shared MeldeviaService.
        /// </summary>
        public MeldeviaSite MeldeviaSite
        {
            get { return meldeviaSite; }
        }
        /// <summary>
        /// Creates the project in the instance passed to the constructor. Only if the project asks
        /// for an external SharePoint site does it start site creation under processId, whose
        /// progress GetCreationStatus or GetStatus can read. The value returned is the new project
        /// site ID.
        /// </summary>
        public int CreateMeldeviaProject(MeldeviaProject meldeviaProject, Guid processId)
        {
            int meldeviaProjectSiteId = businessAppService.CreateMeldeviaProjectV2(this.instanceId, meldeviaProject);
            if (meldeviaProject.ExternalResources != null && meldeviaProject.ExternalResources.SharePointSite != null)
            {
                CreateSharepointSite(meldeviaProjectSiteId, processId);
            }
                        
            return meldeviaProjectSiteId;
        }
        public MeldeviaBusinessAppService.CreateSharePointSiteResult CreateSharepointSite(int meldeviaProjectSiteId, Guid processId)
        {
            
            // An ID of 0 or less means there is no project site, so no creation is started.
            if (meldeviaProjectSiteId > 0)
            {
                businessAppService.CreateSharePointSite(meldeviaProjectSiteId, processId);
            }
            return null;
        }

        /// <summary>
        /// Turns any exception from the service into a false result and passes the exception out,
        /// so callers such as SendOriginalCalendarInvite can log it and continue. The exception
        /// remains null when the service itself returns false.
        /// </summary>
        public bool ResendSignupCalInvite(Guid sharePointSiteId, string detailPageUrl, string loginName, string emailTemplate, string calendarTemplate, out Exception exception)
        {
            exception = null;
            bool result = false;
            try
            {
                result = businessAppService.ResendSignupCalInvite(sharePointSiteId, detailPageUrl, loginName, emailTemplate, calendarTemplate);
            }
            catch (Exception ex)
            {
                exception = ex;
            }
            return result;
        }
        /// <summary>
        /// Same wrapping as ResendSignupCalInvite, applied to the cancel invite.
        /// </summary>
        public bool ResendCancelSignupCalInvite(Guid sharePointSiteId, string detailPageUrl, string loginName, string emailTemplate, string calendarTemplate, out Exception exception)
        {
            exception = null;
            bool result = false;
            try
            {
                result = businessAppService.ResendCancelSignupCalInvite(sharePointSiteId, detailPageUrl, loginName, emailTemplate, calendarTemplate);
            }
            catch (Exception ex)
            {
                exception = ex;
            }
            return result;
        }

        /// <summary>
        /// Reads progress for a processId started by CreateSharepointSite, using this manager's
        /// service.
        /// </summary>
        public int GetCreationStatus(Guid processId)
        {
            return businessAppService.GetCreateSharePointSiteStatus(processId);
        }
        /// <summary>
        /// Static form of GetCreationStatus. It builds its own service chain from the shared
        /// LoggerManager and CacheManager instances and the given request, so status can be polled
        /// without a settings manager or instance ID.
        /// </summary>
        public static int GetStatus(Guid processId, HttpRequestMessage request)
        {
            ILogger _logger = LoggerManager.Instance;
            ICache _caching = CacheManager.Instance;
            MeldeviaService _meldeviaSvc = new MeldeviaService(_logger,request);
            MeldeviaBusinessAppService _businessAppService = new MeldeviaBusinessAppService(_logger, _caching, _meldeviaSvc);
            
            return _businessAppService.GetCreateSharePointSiteStatus(processId);
        }

        /// <summary>
        /// siteId and asAdmin take effect only on the call that fills the cache; later calls return
        /// the stored site whatever they pass. A null result is not stored, so the next call asks
        /// the service again.
        /// </summary>
        public SiteResult GetMeldeviaBusinessAppSite(int siteId, bool asAdmin)
        {
            if ( _siteResult == null)
            {
                _siteResult = businessAppService.GetMeldeviaBusinessAppSite(siteId, asAdmin);
            }
            return _siteResult;
        }
        public SitesResult GetMeldeviaBusinessAppSites(int instanceID, int take, int skip, bool asAdmin)
        {
            // Paged listing passed through without caching; take and skip are handed on unchanged.
            return businessAppService.GetMeldeviaBusinessAppSites(instanceID, take, skip, asAdmin);
        }
        
        /// <summary>
        /// Both event handlers reach the service's role calls through this method and
        /// RemovePrincipalFromRole.
        /// </summary>
        public void AddPrincipalToRole(int siteId, int roleId, PrincipalDto principal)
        {
            businessAppService.AddPrincipalToRole(siteId, roleId, principal);

        }
        public void RemovePrincipalFromRole(int siteId, int roleId, int principalId)
        {
            businessAppService.RemovePrincipalFromRole(siteId, roleId, principalId);
        }

        /// <summary>
        /// Starts an installation on the site collection under processId; InstallMeldeviaGetStatus
        /// reads its progress using the same processId.
        /// </summary>
        public void InstallMeldevia(string siteCollectionUrl, Guid processId)
        {
            businessAppService.InstallMeldevia(siteCollectionUrl, processId);
        }

        public SitecollectionInstallationStatus InstallMeldeviaGetStatus(Guid processId)
        {
            return businessAppService.InstallMeldeviaGetStatus(processId);
        }
    }
}
