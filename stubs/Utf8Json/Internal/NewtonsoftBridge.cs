// Stand-in for the Utf8Json library (not served here): the bridge that lets Newtonsoft.Json do the JSON work while the
// formatters registered with a resolver write and read their types.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace Utf8Json.Internal
{
    /// <summary>
    /// A resolver that knows how to set up a Newtonsoft.Json serializer.
    /// </summary>
    internal interface INewtonsoftResolver
    {
        void Configure(JsonSerializerSettings settings, IJsonFormatterResolver root);
    }

    internal static class NewtonsoftBridge
    {
        private static readonly ConditionalWeakTable<IJsonFormatterResolver, Newtonsoft.Json.JsonSerializer> Serializers =
            new ConditionalWeakTable<IJsonFormatterResolver, Newtonsoft.Json.JsonSerializer>();

        public static Newtonsoft.Json.JsonSerializer SerializerFor(IJsonFormatterResolver resolver)
        {
            return Serializers.GetValue(resolver, Create);
        }

        private static Newtonsoft.Json.JsonSerializer Create(IJsonFormatterResolver resolver)
        {
            var settings = new JsonSerializerSettings { Formatting = Formatting.None };
            (resolver as INewtonsoftResolver)?.Configure(settings, resolver);
            return Newtonsoft.Json.JsonSerializer.Create(settings);
        }
    }

    /// <summary>
    /// Any type, through the Newtonsoft.Json serializer of the resolver it is called with.
    /// </summary>
    internal sealed class NewtonsoftFormatter<T> : IJsonFormatter<T>
    {
        public void Serialize(ref JsonWriter writer, T value, IJsonFormatterResolver formatterResolver)
        {
            NewtonsoftBridge.SerializerFor(formatterResolver).Serialize(writer.Inner, value, typeof(T));
        }

        public T Deserialize(ref JsonReader reader, IJsonFormatterResolver formatterResolver)
        {
            if (reader.Inner.TokenType == JsonToken.None)
            {
                reader.Inner.Read();
            }
            return NewtonsoftBridge.SerializerFor(formatterResolver).Deserialize<T>(reader.Inner);
        }
    }

    /// <summary>
    /// Hands the types of the registered formatters to those formatters.
    /// </summary>
    internal sealed class RegisteredFormatterConverter : JsonConverter
    {
        private readonly Dictionary<Type, FormatterInvoker> _invokers = new Dictionary<Type, FormatterInvoker>();
        private readonly IJsonFormatterResolver _root;

        public RegisteredFormatterConverter(IEnumerable<IJsonFormatter> formatters, IJsonFormatterResolver root)
        {
            _root = root;
            foreach (var formatter in formatters)
            {
                foreach (var contract in formatter.GetType().GetInterfaces())
                {
                    if (!contract.IsGenericType || contract.GetGenericTypeDefinition() != typeof(IJsonFormatter<>))
                    {
                        continue;
                    }
                    var type = contract.GetGenericArguments()[0];
                    if (!_invokers.ContainsKey(type))
                    {
                        _invokers[type] = (FormatterInvoker)Activator.CreateInstance(typeof(FormatterInvoker<>).MakeGenericType(type), formatter);
                    }
                }
            }
        }

        public override bool CanConvert(Type objectType)
        {
            return _invokers.ContainsKey(objectType);
        }

        public override void WriteJson(Newtonsoft.Json.JsonWriter writer, object value, Newtonsoft.Json.JsonSerializer serializer)
        {
            // This stub writes null without calling the formatter, whereas Utf8Json hands null to
            // the formatter's Serialize, which writes it itself.
            if (value == null)
            {
                writer.WriteNull();
                return;
            }
            var type = value.GetType();
            if (!_invokers.TryGetValue(type, out var invoker))
            {
                invoker = _invokers[typeof(Nullable<>).MakeGenericType(type)];
            }
            invoker.Write(writer, value, _root);
        }

        public override object ReadJson(Newtonsoft.Json.JsonReader reader, Type objectType, object existingValue, Newtonsoft.Json.JsonSerializer serializer)
        {
            return _invokers[objectType].Read(reader, _root);
        }
    }

    internal abstract class FormatterInvoker
    {
        public abstract void Write(Newtonsoft.Json.JsonWriter writer, object value, IJsonFormatterResolver resolver);

        public abstract object Read(Newtonsoft.Json.JsonReader reader, IJsonFormatterResolver resolver);
    }

    internal sealed class FormatterInvoker<T> : FormatterInvoker
    {
        private readonly IJsonFormatter<T> _formatter;

        public FormatterInvoker(IJsonFormatter<T> formatter)
        {
            _formatter = formatter;
        }

        public override void Write(Newtonsoft.Json.JsonWriter writer, object value, IJsonFormatterResolver resolver)
        {
            var jsonWriter = new JsonWriter(writer);
            _formatter.Serialize(ref jsonWriter, (T)value, resolver);
        }

        public override object Read(Newtonsoft.Json.JsonReader reader, IJsonFormatterResolver resolver)
        {
            var jsonReader = new JsonReader(reader);
            return _formatter.Deserialize(ref jsonReader, resolver);
        }
    }
}
