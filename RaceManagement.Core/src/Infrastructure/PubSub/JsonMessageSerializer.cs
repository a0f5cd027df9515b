/*
 * Turns objects into a byte frame and back: a 4-byte length, then the UTF-8 type name, then the
 * UTF-8 JSON body. Serialize builds the frame from the static type T. Deserialize reads the name
 * back, resolves the type, requires it to implement IMessage and parses the JSON into it.
 * Converters from AddConverter are copied into a new JsonSerializer on each call, so ones added
 * later affect only later calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using System.Text;

namespace RaceManagement.Core.Infrastructure.PubSub
{
    public class JsonMessageSerializer : IMessageSerializer
    {
        public void AddConverter(JsonConverter converter)
        {
            _converters.Add(converter);
        }

        public byte[] Serialize<T>(T obj)
        {
            var serializer = CreateSerializer();
            var sb = new StringBuilder();

            using (var sw = new StringWriter(sb))
            using (var writer = new JsonTextWriter(sw))
            {
                serializer.Serialize(writer, obj);
            }

            var json = sb.ToString();
            var data = Encoding.UTF8.GetBytes(json);
            // Keeps the first two comma-separated parts of the assembly-qualified name, e.g.
            // "Ns.Foo, Asm, Version=…" becomes "Ns.Foo, Asm".
            var typeName = string.Join(",", typeof(T).AssemblyQualifiedName.Split(',').Take(2).ToArray());
            var typeNameData = Encoding.UTF8.GetBytes(typeName);
            var message = new byte[4 + data.Length + typeNameData.Length];
            // The prefix counts name bytes, not characters. For a 10-byte name and 50-byte JSON
            // the frame is 64 bytes, with the JSON starting at offset 14.
            BitConverter.GetBytes(typeNameData.Length).CopyTo(message, 0);
            typeNameData.CopyTo(message, 4);
            data.CopyTo(message, typeNameData.Length + 4);
            return message;
        }

        public object Deserialize(byte[] data)
        {
            var typeNameLength = BitConverter.ToInt32(data, 0);
            var typeName = Encoding.UTF8.GetString(data, 4, typeNameLength);
            var type = Type.GetType(typeName);
            // Type.GetType returns null for an unresolved name, and IsAssignableFrom(null) is
            // false, so unknown names also throw here.
            if (!typeof(IMessage).IsAssignableFrom(type))
            {
                throw new ArgumentException("message type is not a message: " + typeName, nameof(data));
            }
            // The body is everything after the prefix and the name.
            var json = Encoding.UTF8.GetString(data, 4 + typeNameLength, data.Length - typeNameLength - 4);
            var serializer = CreateSerializer();

            using (var sr = new StringReader(json))
            using (var reader = new JsonTextReader(sr))
            {
                return serializer.Deserialize(reader, type);
            }
        }

        private JsonSerializer CreateSerializer()
        {
            var serializer = new JsonSerializer();
            foreach (var converter in _converters)
            {
                serializer.Converters.Add(converter);
            }
            return serializer;
        }

        private readonly List<JsonConverter> _converters = new List<JsonConverter>();
    }
}
