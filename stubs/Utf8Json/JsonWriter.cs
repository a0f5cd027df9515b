// Stand-in for the Utf8Json library (not served here): the writer handed to formatters, over a Newtonsoft.Json writer.
namespace Utf8Json
{
    public struct JsonWriter
    {
        internal JsonWriter(Newtonsoft.Json.JsonWriter inner)
        {
            Inner = inner;
        }

        internal Newtonsoft.Json.JsonWriter Inner { get; }

        public void WriteNull()
        {
            Inner.WriteNull();
        }

        public void WriteInt64(long value)
        {
            Inner.WriteValue(value);
        }
    }
}
