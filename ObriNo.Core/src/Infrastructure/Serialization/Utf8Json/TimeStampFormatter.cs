using ObriNo.Core.Model;
using Utf8Json;

namespace ObriNo.Core.Infrastructure.Serialization.Utf8Json
{
    /// <summary>
    ///     Defines a serialization mechanism which takes a TimeStamp and returns its data as an long.
    /// </summary>
    public class TimeStampFormatter : IJsonFormatter<TimeStamp>
    {
        /// <summary>
        ///     Serializes the specified writer.
        /// </summary>
        /// <param name="writer">The writer.</param>
        /// <param name="value">The value.</param>
        /// <param name="formatterResolver">The formatter resolver.</param>
        public void Serialize(
            ref JsonWriter writer,
            TimeStamp value,
            IJsonFormatterResolver formatterResolver)
        {
            // The whole TimeStamp is reduced to its LongValue, so any other state it holds is not
            // written.
            formatterResolver.GetFormatterWithVerify<long>().Serialize(ref writer, value.LongValue, formatterResolver);
        }

        /// <summary>
        ///     Deserializes the specified reader.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="formatterResolver">The formatter resolver.</param>
        /// <returns></returns>
        public TimeStamp Deserialize(
            ref JsonReader reader,
            IJsonFormatterResolver formatterResolver)
        {
            // This expects a bare number; nullable fields use NullableTimeStampFormatter to accept
            // null.
            return new TimeStamp(formatterResolver.GetFormatterWithVerify<long>().Deserialize(ref reader, formatterResolver));
        }
    }
}
