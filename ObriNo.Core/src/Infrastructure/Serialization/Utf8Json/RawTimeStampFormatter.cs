using ObriNo.Core.Model;
using Utf8Json;

namespace ObriNo.Core.Infrastructure.Serialization.Utf8Json
{
    /// <summary>
    /// The RawTimeStamp Utf8Json formatter.
    /// </summary>
    public class RawTimeStampFormatter : IJsonFormatter<RawTimeStamp>
    {
        /// <summary>
        /// Serializes the specified writer.
        /// </summary>
        /// <param name="writer">The writer.</param>
        /// <param name="value">The value.</param>
        /// <param name="formatterResolver">The formatter resolver.</param>
        public void Serialize(
            ref JsonWriter writer,
            RawTimeStamp value,
            IJsonFormatterResolver formatterResolver)
        {
            // The timestamp goes out as its LongValue number, not as an object, so it must be read
            // back as a long.
            formatterResolver.GetFormatterWithVerify<long>().Serialize(ref writer, value.LongValue, formatterResolver);
        }

        /// <summary>
        /// Deserializes the specified reader.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="formatterResolver">The formatter resolver.</param>
        /// <returns></returns>
        public RawTimeStamp Deserialize(
            ref JsonReader reader,
            IJsonFormatterResolver formatterResolver)
        {
            // This expects a bare JSON number; a JSON null or an object here fails in the long
            // formatter.
            return new RawTimeStamp(formatterResolver.GetFormatterWithVerify<long>().Deserialize(ref reader, formatterResolver));
        }
    }
}
