/*
 * Converts TimeStamp? to and from a JSON integer holding its LongValue, writing JSON null when
 * there is no value.
 */
using System;
using ObriNo.Core.Model;
using Newtonsoft.Json;

namespace ObriNo.Core.Serialization.Newtonsoft
{
    public class NullableTimeStampJsonConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var ts = (TimeStamp?) value;
            if (ts != null)
            {
                writer.WriteValue(ts.Value.LongValue);
            }
            else
            {
                writer.WriteValue((object) null);
            }
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var i = reader.Value;
            // The unboxing cast needs the reader to hold a long, which Json.NET yields for integer
            // tokens; a JSON null reads back as null.
            return i != null ? new TimeStamp((long) i) : (TimeStamp?) null;
        }

        public override bool CanConvert(Type objectType)
        {
            // Only the nullable type matches, so plain TimeStamp members are not handled here.
            return objectType == typeof(TimeStamp?);
        }
    }
}
