/*
 * Mirrors the roles of one business-app site onto a noticeboard channel linked to that site's
 * SharePoint web. The site is loaded as admin for the siteId given to the constructor and kept for
 * the life of the instance. The add, remove and re-grant methods find the channel by comparing its
 * PermissionTarget with the web ID. CreateSpSiteChannel makes the channel, its view and its
 * visibility, and grants rights. The per-principal methods follow one role's CanReadNoticeboard
 * and CanWriteNoticeboard flags. User principals go through the V1 add calls with a converted DTO,
 * while groups use the older calls with the original DTO.
 */
using DordeVio.Caching;
using DordeVio.Domain;
using DordeVio.Integration.Objects;
using DordeVio.Integration.Services;
using DordeVio.Managers;
using DordeVio.MeldeviaServices;
using DordeVio.MeldeviaServices.Objects;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;

namespace DordeVio.Integration.Managers
{
    public class NoticeboardManager
    {
        readonly ILogger logger;
        readonly ICache caching;
        readonly MeldeviaService meldeviaService;
        readonly MeldeviaSite meldeviaSite;
        readonly string spHostUrl;
        /// <summary>
        /// Fixed at construction; every method works on this one site.
        /// </summary>
        readonly int siteId;

        readonly WcmStarterSettingsManager stgMng;
        readonly NoticeboardService nbService;
        /// <summary>
        /// Holds the first non-null site loaded; a null result is not stored, so later calls retry.
        /// </summary>
        private SiteResult _siteResult;

        public NoticeboardManager(ILogger logger, ICache caching, HttpRequestMessage request, WcmStarterSettingsManager settingsManager, int siteId)
        {
            this.logger = logger;
            this.stgMng = settingsManager;
            this.siteId = siteId;
            this.caching = caching;
            spHostUrl = Utils.GetSPHostUrl(request);

            meldeviaService = new MeldeviaService(logger, request);
            meldeviaSite = new MeldeviaSite(meldeviaService);
            nbService = new NoticeboardService(logger, caching, meldeviaService);
        }

        public MeldeviaSite MeldeviaSite
        {
            get { return meldeviaSite; }
        }
              
        /// <summary>
        /// Always loads with admin access, and every other method reads the site through here.
        /// </summary>
        public SiteResult GetMeldeviaBusinessAppSite()
        {
            if (_siteResult == null)
            {
                _siteResult = nbService.GetMeldeviaBusinessAppSite(siteId, true);
            }
            return _siteResult;
        }

        /// <summary>
        /// Unlike the other callers, this does not check for a missing site before reading its URL.
        /// </summary>
        public string GetSiteUrl()
        {
            return GetMeldeviaBusinessAppSite().SharePointWebUrl;
        }

        /// <summary>
        /// Creates a channel named after the site under parentChannelID and targeted at the site's
        /// web ID. It then gets a view keyed by the same web ID, makes the channel visible in that
        /// view's channel set and, when syncRights is true, grants rights. With syncRights false,
        /// no principals are set on the channel or added afterwards.
        /// </summary>
        public void CreateSpSiteChannel(int parentChannelID, bool syncRights = true)
        {
            // Added as a mandatory principal only when rights are synced.
            int authenticatedUsersId = 1;
            var site = GetMeldeviaBusinessAppSite();
            if (site != null)
            {
                // Collected from every role flagged for read or write, with no de-duplication: a
                // principal in two readable roles appears twice in the list and is added twice.
                var readPrincipals = getAllReadPrincipals(site);
                var writePrincipals = getAllWritePrincipals(site);

                var readPrincipalIds = new List<int>();
                var writePrincipalIds = new List<int>();
                
                foreach (var readPrincipal in readPrincipals)
                {
                    readPrincipalIds.Add(readPrincipal.PrincipalID);
                }

                foreach (var writePrincipal in writePrincipals)
                {
                    writePrincipalIds.Add(writePrincipal.PrincipalID);
                }

                ChannelDtoV1 channel = new ChannelDtoV1();
                // Inheritance is broken exactly when rights are synced, so the read and write
                // lists below become the channel's own rights.
                channel.BreakRightsInheritance = syncRights;
                channel.CanContainItems = true;
                channel.Name = site.Name;
                channel.ParentChannelId = parentChannelID;
                channel.SortOrder = 1;
                channel.PermissionTarget = site.SharePointWebId.ToString();
                if (syncRights)
                {
                    channel.MandatoryPrincipalIds.Add(authenticatedUsersId);
                    channel.ReadRightsPrincipalIds = readPrincipalIds;
                    channel.WriteRightsPrincipalIds = writePrincipalIds;
                }
                logger.Info(string.Format("Create SPsite channel channel:{0} parentid:{1} webId:{2}", channel.Name, channel.ParentChannelId, channel.PermissionTarget));
                
                var result = nbService.CreateSpSiteChannelV1(channel);
                // The first result with a positive Id is taken as the created channel. If none has
                // one, the view, visibility and rights steps do not run and nothing more is
                // logged.
                var created = result.Channels.Results.FirstOrDefault(ch => ch.Id > 0);
                if ( created != null)
                {
                    logger.Info(string.Format("Channel created. Channel name:{0}", created.Name));


                    // If creating the view throws, the catch assumes it already exists and fetches
                    // it instead; if that fetch also throws, the exception leaves this method.
                    ViewDto view;
                    string viewId = site.SharePointWebId.ToString();
                    try
                    {
                        //create view
                        logger.Info(string.Format("Create view. Viewid:{0}", viewId));
                        view = nbService.CreateNbView(viewId);
                        logger.Info(string.Format("View created. Viewid:{0}", viewId));
                    }
                    catch (Exception ex)
                    {
                        logger.Error("Could not create view. Possibly already exists", ex);
                        //if it fails, GET the view

                        view = nbService.GetNbView(viewId);
                        logger.Info(string.Format("View already exists. Viewid:{0} ChannelSetId:{1}", view.Id, view.ChannelSetId.Value));
                    }


                    bool isVisible = true;
                    stgMng.GetModuleSettingsObject("DordeVio");
                    logger.Info(string.Format("SetChannelVisibilityV1. ChannelSetId:{0} channel id:{1}", view.ChannelSetId.Value, created.Id));
                    // Visibility is set within the view's channel set, which ties the new channel
                    // to this site's view.
                    nbService.SetChannelVisibilityV1(view.ChannelSetId.Value, created.Id, isVisible);

                    // The principals were already listed in the creation DTO; here they are added
                    // again one by one through the add calls.
                    if (syncRights)
                    {
                        addReadAndWritePrincipalsToChannel(created, readPrincipals, writePrincipals);
                    }
                }
            }
        }
        /// <summary>
        /// Grants one principal the rights a single role carries on the site's channel: read if the
        /// role can read the noticeboard, write if it can write, and both if both are set. A
        /// missing site, role or channel is logged as a warning and nothing changes.
        /// </summary>
        public void AddPrincipalToSpChannel(int roleId, PrincipalDto principal)
        {
            logger.Info(string.Format("Add principal to channel. Role id:{0} loginname:{1}", roleId, principal.LoginName));
            // Anything that is not a group is treated as a user and goes through the V1 calls with
            // the DTO converted below.
            bool principalIsUser = principal.Type != PrincipalType.Group;
            PrincipalDtoV1 principalDtoV1 = new PrincipalDtoV1()
            {
                DisplayName = principal.DisplayName,
                GroupId = principal.GroupId,
                Id = principal.PrincipalID,
                LoginName = principal.LoginName,
                Type = principal.Type
            };
            
            var site = GetMeldeviaBusinessAppSite();
            if (site != null)
            {
                var role = getSiteRole(site, roleId);
                if (role != null)
                {
                    // The whole channel list is fetched from the service on each call.
                    var channel = getSpSiteChannel(site.SharePointWebId.ToString());
                    if (channel != null)
                    {
                        if (role.CanReadNoticeboard)
                        {
                            if ( principalIsUser)
                            {
                                nbService.AddReadPrincipalToChannelV1(channel.Id, principalDtoV1);
                            }
                            else
                            {
                                nbService.AddReadPrincipalToChannel(channel.Id, principal);
                            }
                            
                            logger.Info(string.Format("Principal CAN READ the channel now. Channel id:{0} channel name:{1} LoginName:{2}", channel.Id, channel.Name, principal.LoginName));
                        }
                        if (role.CanWriteNoticeboard)
                        {
                            if ( principalIsUser)
                            {
                                nbService.AddWritePrincipalToChannelV1(channel.Id, principalDtoV1);
                            }
                            else
                            {
                                nbService.AddWritePrincipalToChannel(channel.Id, principal);
                            }
                            
                            logger.Info(string.Format("Principal CAN WRITE to the channel now. Channel id:{0} channel name:{1} LoginName:{2}", channel.Id, channel.Name, principal.LoginName));
                        }
                    }
                    else
                    {
                        logger.Warn(string.Format("Could not find any channel for SP site:{0} webId:{1}", site.Name, site.SharePointWebId.ToString()));
                    }
                }
                else
                {
                    logger.Warn(string.Format("Could not find the role for SP site:{0} webId:{1} role id:{2}", site.Name, site.SharePointWebId.ToString(), roleId));
                }
            }
            else
            {
                logger.Warn(string.Format("Could not find any Meldevia site"));
            }
        }
        /// <summary>
        /// Reverses AddPrincipalToSpChannel for one role: read and write rights are removed
        /// according to that role's flags alone, by principal Id, with the same calls for users and
        /// groups.
        /// </summary>
        public void RemovePrincipalFromSpChannel(int roleId, PrincipalDtoV1 principal)
        {
            logger.Info(string.Format("Remove principal from channel. Role id:{0} loginname:{1}", roleId, principal.LoginName));
            var site = GetMeldeviaBusinessAppSite();
            if (site != null)
            {
                var role = getSiteRole(site, roleId);
                if (role != null)
                {
                    var channel = getSpSiteChannel(site.SharePointWebId.ToString());
                    if (channel != null)
                    {
                        if (role.CanReadNoticeboard)
                        {
                            nbService.RemoveReadPrincipalFromChannel(channel.Id, principal.Id);
                            logger.Info(string.Format("Principal CANNOT READ the channel now. Channel id:{0} channel name:{1} LoginName:{2}", channel.Id, channel.Name, principal.LoginName));
                        }
                        if (role.CanWriteNoticeboard)
                        {
                            nbService.RemoveWritePrincipalFromChannel(channel.Id, principal.Id);
                            logger.Info(string.Format("Principal CANNOT WRITE the channel now. Channel id:{0} channel name:{1} LoginName:{2}", channel.Id, channel.Name, principal.LoginName));
                        }
                    }
                    else
                    {
                        logger.Warn(string.Format("Could not find any channel for SP site:{0} webId:{1}", site.Name, site.SharePointWebId.ToString()));
                    }
                }
                else
                {
                    logger.Warn(string.Format("Could not find the role for SP site:{0} webId:{1} role id:{2}", site.Name, site.SharePointWebId.ToString(), roleId));
                }
            }
            else
            {
                logger.Warn(string.Format("Could not find any Meldevia site"));
            }
        }
        /// <summary>
        /// Re-grants read and write rights from every role to the existing channel. It does nothing
        /// when the site or channel is missing.
        /// </summary>
        public void AddAllSpSitePrincipalsToChannel()
        {
            var site = GetMeldeviaBusinessAppSite();
            if (site != null)
            {
                var webId = site.SharePointWebId.ToString();
                var channel = getSpSiteChannel(webId);
                if (channel != null)
                {
                    var readPrincipals = getAllReadPrincipals(site);
                    var writePrincipals = getAllWritePrincipals(site);
                    addReadAndWritePrincipalsToChannel(channel, readPrincipals, writePrincipals);
                }
                
            }
        }
        /// <summary>
        /// Fetches all channels and returns the first whose PermissionTarget equals the web ID,
        /// ignoring case, or null if none does.
        /// </summary>
        private ChannelDtoV1 getSpSiteChannel(string webId)
        {
            return nbService.GetChannelsV1().Channels.Results.FirstOrDefault(ch => ch.PermissionTarget.Equals(webId, StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// As in AddPrincipalToSpChannel: users go through the V1 calls with a converted DTO;
        /// groups go through the older calls with the original DTO.
        /// </summary>
        private void addReadAndWritePrincipalsToChannel(ChannelDtoV1 channel, List<PrincipalDto> readPrincipals, List<PrincipalDto> writePrincipals)
        {
            // Collects every login name so one Info entry is written after all the add calls
            // finish. If an add call throws, nothing is logged.
            StringBuilder principalsString = new StringBuilder();
            principalsString.AppendLine(string.Format("Adding read principals to channel:{0}", channel.Name));
            foreach (var readPrincipal in readPrincipals)
            {
                var readPrincipalDtoV1 = new PrincipalDtoV1();
                readPrincipalDtoV1.Id = readPrincipal.PrincipalID;
                readPrincipalDtoV1.LoginName = readPrincipal.LoginName;
                readPrincipalDtoV1.DisplayName = readPrincipal.DisplayName;
                readPrincipalDtoV1.GroupId = readPrincipal.GroupId;
                readPrincipalDtoV1.Type = readPrincipal.Type;

                if (readPrincipal.Type != PrincipalType.Group)
                {
                    nbService.AddReadPrincipalToChannelV1(channel.Id, readPrincipalDtoV1);
                }
                else
                {
                    nbService.AddReadPrincipalToChannel(channel.Id, readPrincipal);
                }
                principalsString.AppendLine(readPrincipal.LoginName);
            }

            principalsString.AppendLine(string.Format("Adding write principals to channel:{0}", channel.Name));
            foreach (var writePrincipal in writePrincipals)
            {
                var writePrincipalDtoV1 = new PrincipalDtoV1();
                writePrincipalDtoV1.Id = writePrincipal.PrincipalID;
                writePrincipalDtoV1.LoginName = writePrincipal.LoginName;
                writePrincipalDtoV1.DisplayName = writePrincipal.DisplayName;
                writePrincipalDtoV1.GroupId = writePrincipal.GroupId;
                writePrincipalDtoV1.Type = writePrincipal.Type;

                if (writePrincipal.Type != PrincipalType.Group)
                {
                    nbService.AddWritePrincipalToChannelV1(channel.Id, writePrincipalDtoV1);
                }
                else
                {
                    nbService.AddWritePrincipalToChannel(channel.Id, writePrincipal);
                }
                principalsString.AppendLine(writePrincipal.LoginName);
            }
            logger.Info(principalsString.ToString());
        }

        /// <summary>
        /// Flattens the principals of every role with CanReadNoticeboard into one list, in role
        /// order. Returns an empty list for a null site or when no role has the flag.
        /// </summary>
        private List<PrincipalDto> getAllReadPrincipals(SiteResult site)
        {
            List<PrincipalDto> principalDtos = new List<PrincipalDto>();
            if (site != null)
            {
                foreach (var role in site.Roles)
                {
                    if (role.CanReadNoticeboard)
                    {
                        principalDtos.AddRange(role.Principals);
                    }
                }
            }

            return principalDtos;
        }
        /// <summary>
        /// Same as getAllReadPrincipals, but using CanWriteNoticeboard.
        /// </summary>
        private List<PrincipalDto> getAllWritePrincipals(SiteResult site)
        {
            List<PrincipalDto> principalDtos = new List<PrincipalDto>();
            if (site != null)
            {
                foreach (var role in site.Roles)
                {
                    if (role.CanWriteNoticeboard)
                    {
                        principalDtos.AddRange(role.Principals);
                    }
                }
            }
            return principalDtos;
        }
        /// <summary>
        /// Linear search that returns the first role with this Id, or null when none matches; site
        /// must not be null.
        /// </summary>
        private SiteResult.RoleResult getSiteRole(SiteResult site, int roleID)
        {
            foreach (var role in site.Roles)
            {
                if (role.Id == roleID)
                {
                    return role;
                }
            }
            return null;
        }
    }
}
