using ObriNo.Core.Model;
using Utf8Json;

namespace ObriNo.Core.Infrastructure.Serialization.Utf8Json
{
    /// <summary>
    /// The nullable TimeStamp Utf8Json formatter
    /// </summary>
    public class NullableTimeStampFormatter : IJsonFormatter<TimeStamp?>
    {
        /// <summary>
        ///     Serializes the specified writer.
        /// </summary>
        /// <param name="writer">The writer.</param>
        /// <param name="value">The value.</param>
        /// <param name="formatterResolver">The formatter resolver.</param>
        public void Serialize(ref JsonWriter writer, TimeStamp? value, IJsonFormatterResolver formatterResolver)
        {
            // Null is written as JSON null so readers can tell a missing timestamp from a zero
            // one.
            if (!value.HasValue)
            {
                writer.WriteNull();
                return;
            }
            // The same long encoding as TimeStampFormatter, so nullable and plain fields share one
            // wire format.
            formatterResolver.GetFormatterWithVerify<long>().Serialize(ref writer, value.Value.LongValue, formatterResolver);
        }

        /// <summary>
        ///     Deserializes the specified reader.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="formatterResolver">The formatter resolver.</param>
        /// <returns></returns>
        public TimeStamp? Deserialize(ref JsonReader reader, IJsonFormatterResolver formatterResolver)
        {
            // ReadIsNull advances past a null token; only a non-null value is read as a long and
            // wrapped in a TimeStamp.
            return reader.ReadIsNull() ? (TimeStamp?)null : new TimeStamp(formatterResolver.GetFormatterWithVerify<long>().Deserialize(ref reader, formatterResolver));
        }
    }
}
