/*
 * Holds one channel as a node in a tree: its scalar settings, its child channels in Childs, its
 * content types, four lists of principals, and nullable flags for the current user's view and
 * rights. Both constructors start every collection as an empty list, so callers can add to them
 * without null checks. The two internal recursive methods pass a read or write grant from one
 * channel down to the descendants that inherit rights.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Newtonsoft.Json;
using DordeVio.MeldeviaServices.Objects;

namespace DordeVio.Integration.Objects
{
    [Serializable]
    public class ChannelDto
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int SortOrder { get; set; }
        public bool BreakRightsInheritance { get; set; }
        public bool CanContainItems { get; set; }
        public bool IsExternal { get; set; }
        public bool? CanOnlyEditItsOwn { get; set; }
        public ICollection<ContentTypeDto> ContentTypes { get; set; }
        public int? ParentId { get; set; }
        public int? InheritedParentId { get; set; }
        public int ItemCount { get; set; }
        public string PermissionTarget { get; set; }
        public PermissionTargetType? PermissionTargetType { get; set; }

        public ICollection<ChannelDto> Childs { get; set; }
        
        /// <summary>
        /// These six per-user flags are left out of the JSON when they are null, so a channel not
        /// checked for the current user shows no such keys instead of null values.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? IsVisibleInCurrentView { get; set; }
        
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? IsMandatoryForCurrentUser { get; set; }
        
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? IsSuggestedForCurrentUser { get; set; }
        
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? IsPersonalSelectedForCurrentUser { get; set; }
        
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? WriteAccessForCurrentUser { get; set; }
        
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? ReadAccessForCurrentUser { get; set; }

        public ICollection<PrincipalDto> MandatoryPrincipals { get; set; }
        public ICollection<PrincipalDto> SuggestedPrincipals { get; set; }
        public ICollection<PrincipalDto> ReadRightsPrincipals { get; set; }
        public ICollection<PrincipalDto> WriteRightsPrincipals { get; set; }
        
        /// <summary>
        /// Copies only the scalar settings of source. Childs, ContentTypes and the principal lists
        /// start empty through this(), and ItemCount and the per-user flags keep their defaults, so
        /// the copy has no tree or rights data. A null source throws NullReferenceException.
        /// </summary>
        public ChannelDto(ChannelDto source) : this()
        {
            Id = source.Id;
            Name = source.Name;
            SortOrder = source.SortOrder;
            BreakRightsInheritance = source.BreakRightsInheritance;
            CanContainItems = source.CanContainItems;
            ParentId = source.ParentId;
            InheritedParentId = source.InheritedParentId;
            CanOnlyEditItsOwn = source.CanOnlyEditItsOwn;
            IsExternal = source.IsExternal;
            PermissionTarget = source.PermissionTarget;
            PermissionTargetType = source.PermissionTargetType;
        }

        public ChannelDto()
        {
            Childs = new List<ChannelDto>();
            MandatoryPrincipals = new List<PrincipalDto>();
            SuggestedPrincipals = new List<PrincipalDto>();
            ReadRightsPrincipals = new List<PrincipalDto>();
            WriteRightsPrincipals = new List<PrincipalDto>();
            ContentTypes = new List<ContentTypeDto>();
        }

        /// <summary>
        /// Sets the flag, then recurses into each child whose BreakRightsInheritance is false. A
        /// child that breaks inheritance is skipped together with its whole subtree. For example,
        /// with root → A (inherits) → B and root → C (breaks) → D, root, A and B become true while
        /// C and D stay unchanged.
        /// </summary>
        internal void SetRecursiveReadAccessForCurrentUser()
        {
            ReadAccessForCurrentUser = true;
            Childs.Where(c => !c.BreakRightsInheritance).ToList().ForEach(c => c.SetRecursiveReadAccessForCurrentUser());
        }

        internal void SetRecursiveWriteAccessForCurrentUser()
        {
            WriteAccessForCurrentUser = true;
            Childs.Where(c => !c.BreakRightsInheritance).ToList().ForEach(c => c.SetRecursiveWriteAccessForCurrentUser());
        }
    }
}
