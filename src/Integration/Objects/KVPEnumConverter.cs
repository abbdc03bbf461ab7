using System;
using System.Web;
using Newtonsoft.Json;

namespace DordeVio.Integration.Objects
{
    /// <summary>
    /// Writes enum T as an object with its name and numeric value, for example
    /// {"name":"Read","value":2}, and reads it back from the value property only.
    /// </summary>
    public class KVPEnumConverter<T> : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteStartObject();
            writer.WritePropertyName("name");
            writer.WriteValue(value.ToString());
            writer.WritePropertyName("value");
            // Convert.ToInt32 assumes the enum's underlying type fits in an int.
            writer.WriteValue(Convert.ToInt32(value));
            writer.WriteEndObject();
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(T);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            object val = null;

            // Consumes tokens up to the closing brace so the reader is left after this object; a
            // null value, or a null token inside it, ends the read at once.
            while (reader.TokenType != JsonToken.Null && reader.Read())
            {
                if (reader.TokenType == JsonToken.EndObject || reader.TokenType == JsonToken.Null)
                    break;
                if (reader.TokenType == JsonToken.PropertyName && (string) reader.Value == "value")
                {
                    reader.Read();
                    // Enum.Parse accepts the number as text, and also a name if one is supplied
                    // under "value".
                    val = Enum.Parse(typeof(T), reader.Value.ToString());
                }
            }
            // With no value property the default of T is returned, which is the enum's zero
            // member.
            return val ?? default(T);
        }
    }
}
