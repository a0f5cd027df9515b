using System;
using ObriNo.Core.Model;
using Newtonsoft.Json;

namespace ObriNo.Core.Serialization.Newtonsoft
{
    public class RawTimeStampJsonConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Written as the raw long, the same number the nullable converter writes.
            writer.WriteValue(((RawTimeStamp) value).LongValue);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var i = reader.Value;
            // A JSON null reads back as RawTimeStamp.Zero.
            return i != null ? new RawTimeStamp(Convert.ToInt64(i)) : RawTimeStamp.Zero;
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(RawTimeStamp);
        }
    }
}
