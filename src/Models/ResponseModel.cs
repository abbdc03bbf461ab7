/*
 * Wraps a JSON reply whose items sit in a "value" array.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace DordeVio.Models
{
    public class ResponseModel<T>
    {
        [JsonProperty(PropertyName = "value")]
        public List<T> Value { get; set; }
    }
}
