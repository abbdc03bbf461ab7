/*
 * Holds module-wide settings plus per-instance settings for integrated course sites.
 * Newtonsoft.Json calls the parameterless constructors before assigning the values it finds.
 * Defaults set there therefore survive for any property missing from the stored JSON. List
 * properties start empty, so deserialized items are added to them.
 */
using System;
using System.Collections.Generic;
using DordeVio.Managers;

namespace DordeVio.Models
{
    public class ModuleSettings : BaseConfig
    {
        public bool EnableServerSideCache { get; set; }
        /// <summary>
        /// Public, so Newtonsoft.Json reads and writes them with the rest of the settings.
        /// </summary>
        public List<string> RemoveFromCache { get; set; }
        public List<SitesWithIntegration> SitesWithIntegration { get; set; }
        public int DefaultPrincipalID { get; set; }
        public string DefaultPrincipalLoginName { get; set; }

        public ModuleSettings()
        {
            // These apply when stored settings do not give a default principal: ID 1, login
            // "Everybody".
            this.DefaultPrincipalID = 1;
            this.DefaultPrincipalLoginName = "Everybody";
            this.EnableServerSideCache = true;
            this.RemoveFromCache = new List<string>();
            this.SitesWithIntegration = new List<SitesWithIntegration>();

        }
    }

    /// <summary>
    /// Names of the fields, roles and status values used to read course data from one integrated
    /// instance.
    /// </summary>
    public class SitesWithIntegration
    {
        public string InstanceName { get; set; }

        public int InstanceId { get; set; }
        public string AttendedRoleName { get; set; }
        public string CategoryMetaDateName { get; set; }
        public string StatusCompletedValue { get; set; }
        public string EndDateMetaDateName { get; set; }
        public string StatusMetaDateName { get; set; }
        public string StatusCancelledValue { get; set; }
        public string StatusDraftValue { get; set; }
        public string DepartmentFieldName { get; set; }
        public string SignupRoleName { get; set; }
        public string CancelledRoleName { get; set; }
        public string DefaultPageUrl { get; set; }
        public List<MeldeviaGroup> AdminADGroup { get; set; }
        /// <summary>
        /// CamlListWebUrl, the CourseDoc field names, InstanceName and InstanceId get no default.
        /// They stay null or 0 unless set.
        /// </summary>
        public string CamlListWebUrl { get; set; }
        public string CourseDocIdFieldName { get; set; }
        public string CourseDocNameFieldName { get; set; }

        /// <summary>
        /// Defaults to the W365CM field and role names.
        /// </summary>
        public SitesWithIntegration()
        {
            this.DefaultPageUrl = "/Sider/course_details.aspx?course=";
            this.SignupRoleName = "W365CM_Participants";
            this.CancelledRoleName = "Cancelled";
            this.AdminADGroup = new List<MeldeviaGroup>();
            this.AttendedRoleName = "W365CM_Attended";
            this.CategoryMetaDateName = "W365CM_TypeDescription";
            this.StatusCompletedValue = "completed";
            this.EndDateMetaDateName = "W365CM_Enddate";
            this.StatusMetaDateName = "W365CM_Status";
            this.StatusCancelledValue = "cancelled";
            this.StatusDraftValue = "draft";
            this.DepartmentFieldName = "department";
        }
        /// <summary>
        /// Returns the DisplayName of the first group only; any later groups are ignored. Gives ""
        /// when the list is null or empty. For example, groups [A, B] yield A's name.
        /// </summary>
        public string GetAdminADGroupName()
        {
            string adminADGroupName = "";
            if (this.AdminADGroup != null && this.AdminADGroup.Count > 0)
            {
                adminADGroupName = this.AdminADGroup[0].DisplayName;
            }

            return adminADGroupName;
        }

    }

    /// <summary>
    /// An Azure AD group's display name and Guid id.
    /// </summary>
    public class MeldeviaGroup
    {
        public string DisplayName { get; set; }
        public Guid GroupId { get; set; }
    }
}
