// Stand-in for the Utf8Json library (not served here): enums written as their underlying numbers.
using System;
using System.Globalization;
using Newtonsoft.Json;
using Utf8Json.Internal;

namespace Utf8Json.Resolvers
{
    public static class EnumResolver
    {
        /// <summary>
        /// Writes enums (and nullable enums) as their underlying number; reads numbers or names.
        /// </summary>
        public static readonly IJsonFormatterResolver UnderlyingValue = new UnderlyingValueEnumResolver();
    }

    internal sealed class UnderlyingValueEnumResolver : IJsonFormatterResolver, INewtonsoftResolver
    {
        public IJsonFormatter<T> GetFormatter<T>()
        {
            return UnderlyingValueEnumConverter.IsEnum(typeof(T)) ? new UnderlyingValueEnumFormatter<T>() : null;
        }

        public void Configure(JsonSerializerSettings settings, IJsonFormatterResolver root)
        {
            settings.Converters.Add(new UnderlyingValueEnumConverter());
        }
    }

    /// <summary>
    /// Unlike Utf8Json, whose enum formatters read and write the JSON bytes themselves, this stub's
    /// formatter passes the work to a Newtonsoft.Json converter through the Inner reader and
    /// writer, so both paths follow the converter's rules.
    /// </summary>
    internal sealed class UnderlyingValueEnumFormatter<T> : IJsonFormatter<T>
    {
        public void Serialize(ref JsonWriter writer, T value, IJsonFormatterResolver formatterResolver)
        {
            UnderlyingValueEnumConverter.Write(writer.Inner, value);
        }

        public T Deserialize(ref JsonReader reader, IJsonFormatterResolver formatterResolver)
        {
            return (T)UnderlyingValueEnumConverter.Read(reader.Inner, typeof(T));
        }
    }

    internal sealed class UnderlyingValueEnumConverter : JsonConverter
    {
        public static bool IsEnum(Type type)
        {
            return (Nullable.GetUnderlyingType(type) ?? type).IsEnum;
        }

        public static void Write(Newtonsoft.Json.JsonWriter writer, object value)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }
            writer.WriteValue(Convert.ChangeType(value, Enum.GetUnderlyingType(value.GetType()), CultureInfo.InvariantCulture));
        }

        public static object Read(Newtonsoft.Json.JsonReader reader, Type objectType)
        {
            var enumType = Nullable.GetUnderlyingType(objectType) ?? objectType;
            switch (reader.TokenType)
            {
                case JsonToken.Null:
                case JsonToken.Undefined:
                    if (enumType == objectType)
                    {
                        throw new JsonParsingException("null is not a value of " + enumType.Name);
                    }
                    return null;
                case JsonToken.String:
                    return Enum.Parse(enumType, (string)reader.Value, true);
                case JsonToken.Integer:
                case JsonToken.Float:
                    return Enum.ToObject(enumType, Convert.ChangeType(reader.Value, Enum.GetUnderlyingType(enumType), CultureInfo.InvariantCulture));
                default:
                    throw new JsonParsingException("expected a number for " + enumType.Name + ", got " + reader.TokenType);
            }
        }

        public override bool CanConvert(Type objectType)
        {
            return IsEnum(objectType);
        }

        public override void WriteJson(Newtonsoft.Json.JsonWriter writer, object value, Newtonsoft.Json.JsonSerializer serializer)
        {
            Write(writer, value);
        }

        public override object ReadJson(Newtonsoft.Json.JsonReader reader, Type objectType, object existingValue, Newtonsoft.Json.JsonSerializer serializer)
        {
            return Read(reader, objectType);
        }
    }
}
