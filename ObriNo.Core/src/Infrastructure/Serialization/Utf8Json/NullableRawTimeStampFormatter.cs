using ObriNo.Core.Model;
using Utf8Json;

namespace ObriNo.Core.Infrastructure.Serialization.Utf8Json
{
    /// <summary>
    /// The nullable RawTimeStamp Utf8Json formatter
    /// </summary>
    public class NullableRawTimeStampFormatter : IJsonFormatter<RawTimeStamp?>
    {
        /// <summary>
        ///     Serializes the specified writer.
        /// </summary>
        /// <param name="writer">The writer.</param>
        /// <param name="value">The value.</param>
        /// <param name="formatterResolver">The formatter resolver.</param>
        public void Serialize(ref JsonWriter writer, RawTimeStamp? value, IJsonFormatterResolver formatterResolver)
        {
            // A null timestamp is written as JSON null rather than a number, so the field
            // round-trips as null.
            if (!value.HasValue)
            {
                writer.WriteNull();
                return;
            }
            // The value goes out as a plain JSON number through the resolver's long formatter,
            // matching the non-nullable formatter's format.
            formatterResolver.GetFormatterWithVerify<long>().Serialize(ref writer, value.Value.LongValue, formatterResolver);
        }

        /// <summary>
        ///     Deserializes the specified reader.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="formatterResolver">The formatter resolver.</param>
        /// <returns></returns>
        public RawTimeStamp? Deserialize(ref JsonReader reader, IJsonFormatterResolver formatterResolver)
        {
            // ReadIsNull consumes the null token when present; otherwise the number is read as a
            // long and wrapped.
            return reader.ReadIsNull() ? (RawTimeStamp?)null : new RawTimeStamp(formatterResolver.GetFormatterWithVerify<long>().Deserialize(ref reader, formatterResolver));
        }
    }
}
