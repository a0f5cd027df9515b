/*
 * Writes a Version as its string form, for example "1.2.3", and parses that text back into a
 * Version.
 */
using System;
using Newtonsoft.Json;

namespace ObriNo.Core.Serialization.Newtonsoft
{
    public class VersionJsonConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // A null version is written as an empty string, which ReadJson turns back into null
            // because it does not parse.
            writer.WriteValue(value?.ToString() ?? string.Empty);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var version = reader.Value;
            if (version != null && Version.TryParse(version.ToString(), out var ver))
                return ver;
            // Unparsable text also gives null instead of throwing.
            return null;
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(Version);
        }
    }
}
