using System;
using ObriNo.Core.Model;
using Newtonsoft.Json;

namespace ObriNo.Core.Serialization.Newtonsoft
{
    public class TimeStampJsonConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Written as the stamp's long value, the same number the nullable converter writes.
            writer.WriteValue(((TimeStamp) value).LongValue);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var i = reader.Value;
            // A JSON null reads back as TimeStamp.Zero.
            return i != null ? new TimeStamp(Convert.ToInt64(i)) : TimeStamp.Zero;
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(TimeStamp);
        }
    }
}
