// Stand-in for the Utf8Json library (not served here): the reader handed to formatters, over a Newtonsoft.Json reader
// that stands on the value's token.
using System;
using System.Globalization;
using Newtonsoft.Json;

namespace Utf8Json
{
    public struct JsonReader
    {
        internal JsonReader(Newtonsoft.Json.JsonReader inner)
        {
            Inner = inner;
        }

        internal Newtonsoft.Json.JsonReader Inner { get; }

        /// <summary>
        /// True when the current token is JSON null (which then counts as read).
        /// </summary>
        public bool ReadIsNull()
        {
            if (Inner.TokenType == JsonToken.None)
            {
                Inner.Read();
            }
            return Inner.TokenType == JsonToken.Null || Inner.TokenType == JsonToken.Undefined;
        }

        public long ReadInt64()
        {
            if (Inner.TokenType == JsonToken.None)
            {
                Inner.Read();
            }
            switch (Inner.TokenType)
            {
                case JsonToken.Integer:
                case JsonToken.Float:
                case JsonToken.String:
                    return Convert.ToInt64(Inner.Value, CultureInfo.InvariantCulture);
                default:
                    throw new JsonParsingException("expected a number, got " + Inner.TokenType);
            }
        }
    }

    public class JsonParsingException : Exception
    {
        public JsonParsingException(string message) : base(message)
        {
        }
    }
}
