// Stand-in for the Utf8Json library (not served here): the entry points ObriNo.Core calls; the JSON text work is done
// by Newtonsoft.Json configured from the default resolver.
using System;
using System.IO;
using Utf8Json.Internal;
using Utf8Json.Resolvers;

namespace Utf8Json
{
    public static class JsonSerializer
    {
        private static IJsonFormatterResolver _defaultResolver = StandardResolver.Default;

        internal static IJsonFormatterResolver DefaultResolver => _defaultResolver;

        internal static void SetDefaultResolver(IJsonFormatterResolver resolver)
        {
            _defaultResolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
        }

        public static class NonGeneric
        {
            /// <summary>
            /// Serializes the value by its runtime type.
            /// </summary>
            public static string ToJsonString(object value)
            {
                if (value == null)
                {
                    return "null";
                }
                var serializer = NewtonsoftBridge.SerializerFor(DefaultResolver);
                using (var text = new StringWriter())
                {
                    serializer.Serialize(text, value, value.GetType());
                    return text.ToString();
                }
            }

            public static object Deserialize(Type type, string json)
            {
                var serializer = NewtonsoftBridge.SerializerFor(DefaultResolver);
                using (var reader = new Newtonsoft.Json.JsonTextReader(new StringReader(json)))
                {
                    return serializer.Deserialize(reader, type);
                }
            }
        }
    }
}
