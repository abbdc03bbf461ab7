/*
 * A webhook subscription read from or written to JSON. Id, clientState and resource are left out
 * when null, so a new subscription without an id serializes with no id field.
 */
using Newtonsoft.Json;
using System;

namespace DordeVio.Models
{
    public class SubscriptionModel
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Id { get; set; }

        [JsonProperty(PropertyName = "clientState", NullValueHandling = NullValueHandling.Ignore)]
        public string ClientState { get; set; }

        /// <summary>
        /// Always written. A default DateTime is sent as DateTime.MinValue.
        /// </summary>
        [JsonProperty(PropertyName = "expirationDateTime")]
        public DateTime ExpirationDateTime { get; set; }

        [JsonProperty(PropertyName = "notificationUrl")]
        public string NotificationUrl { get; set; }

        [JsonProperty(PropertyName = "resource", NullValueHandling = NullValueHandling.Ignore)]
        public string Resource { get; set; }
    }
}
