/*
 * Defines the shape of a site query response: a sequence of sites with a total count and the SQL
 * execution time. Each site carries its status, type, instance, metadata values and roles as
 * nested objects. Collection properties start as empty lists on a new instance.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using DordeVio.MeldeviaServices.Objects;

namespace DordeVio.Integration.Objects
{
    public class SitesResult
    {
        public IEnumerable<SiteResult> Sites { get; set; }
        public TimeSpan SqlExecutionTime { get; set; }
        /// <summary>
        /// Set independently of Sites, so it can differ from the number of entries in that
        /// sequence.
        /// </summary>
        public int TotalCount { get; set; }
    }

    public class SiteResult
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public Guid? SharePointWebId { get; set; }
        public string SharePointWebUrl { get; set; }
        public WebStatus SharePointWebStatus { get; set; }
        public PrincipalDto StatusLastChangedBy { get; set; }
        /// <summary>
        /// This is a non-nullable DateTimeOffset, so an unset value is default(DateTimeOffset)
        /// rather than null.
        /// </summary>
        public DateTimeOffset StatusLastChanged { get; set; }
        public SiteTypeResult SiteType { get; set; }
        public ICollection<MetadataResult> Metadata { get; set; } = new List<MetadataResult>();
        public bool IsFavourite { get; set; }
        public InstanceResult Instance { get; set; }
        public ICollection<RoleResult> Roles { get; set; } = new List<RoleResult>();
        /// <summary>
        /// Holds only Id and Name for each role, unlike Roles, which also carries form visibility,
        /// permission flags and principals.
        /// </summary>
        public ICollection<CurrentUserRoleResult> CurrentUserRoles { get; set; } = new List<CurrentUserRoleResult>();
        public Guid? O365GroupId { get; set; }
        public string O365GroupUrl { get; set; }

        public class InstanceResult
        {
            public int Id { get; set; }
            public string Name { get; set; }
        }

        public class WebStatus
        {
            public int Id { get; set; }
            public string Name { get; set; }
        }

        public class SiteTypeResult
        {
            public int Id { get; set; }
            public string Name { get; set; }
        }

        public class MetadataResult
        {
            public string Name { get; set; }
            public object Value { get; set; }
            public MetadataDefinitionResult Definition { get; set; }
        }

        /// <summary>
        /// Serializes as a JSON object of its dictionary entries. The three internal properties
        /// below are excluded by JsonIgnore and can be reached only inside this assembly.
        /// </summary>
        public class MetadataDefinitionResult : Dictionary<string, object> 
        {
            [JsonIgnore]
            internal string InternalName { get; set; }
            [JsonIgnore]
            internal string Type { get; set; }
            [JsonIgnore]
            internal int SortOrder { get; set; }
        }

        public class RoleResult
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public string InternalName { get; set; }
            public bool HideOnDisplayForm { get; set; }
            public bool HideOnEditForm { get; set; }
            public bool HideOnNewForm { get; set; }
            public bool CanEditMetadata { get; set; }
            public bool CanAssignRoles { get; set; }
            public bool CanReadNoticeboard { get; set; }
            public bool CanWriteNoticeboard { get; set; }
            public ICollection<PrincipalDto> Principals { get; set; } = new List<PrincipalDto>();
        }

        public class CurrentUserRoleResult
        {
            public int Id { get; set; }
            public string Name { get; set; }
        }
    }
}
