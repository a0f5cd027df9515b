/*
 * Stores a TimeSpan as its tick count, so one second is written as 10000000, and reads the count
 * back into a TimeSpan.
 */
using System;
using Newtonsoft.Json;

namespace ObriNo.Core.Serialization.Newtonsoft
{
    public class TimeSpanJsonConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteValue(((TimeSpan)value).Ticks);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var i = reader.Value;
            // A JSON null reads as TimeSpan.Zero rather than failing.
            return (i == null) ? TimeSpan.Zero : new TimeSpan((long)i);
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(TimeSpan);
        }
    }
}
