using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DordeVio.Integration.Objects
{
    /// <summary>
    /// A user as Azure AD Graph returns it; names are Azure AD Graph's own. Properties without a
    /// member here, such as extension attributes, are kept and read through the indexer.
    /// </summary>
    public class UserDetails
    {
        public Guid objectId { get; set; }
        public string displayName { get; set; }
        public string userPrincipalName { get; set; }
        public string mail { get; set; }
        public List<string> otherMails { get; set; } = new List<string>();
        public bool accountEnabled { get; set; }
        public string department { get; set; }

        [JsonExtensionData]
        private IDictionary<string, JToken> otherProperties = new Dictionary<string, JToken>();

        /// <summary>
        /// The value of a property by its Azure AD Graph name, or null when the user has none.
        /// </summary>
        public object this[string propertyName]
        {
            get
            {
                var property = GetType().GetProperty(propertyName);
                if (property != null && property.GetIndexParameters().Length == 0)
                {
                    return property.GetValue(this);
                }

                JToken value;
                return otherProperties.TryGetValue(propertyName, out value) ? value.ToObject<object>() : null;
            }
        }
    }
}
