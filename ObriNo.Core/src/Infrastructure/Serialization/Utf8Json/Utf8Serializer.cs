using System;
using Utf8Json;
using Utf8Json.Resolvers;

namespace ObriNo.Core.Infrastructure.Serialization.Utf8Json
{
    /// <summary>
    ///     Defines a serialization interface which conforms to best practices of utf8 serialization.
    /// </summary>
    public class Utf8Serializer : IUtf8Serializer
    {
        /// <summary>
        /// Initializes static members of the <see cref="Utf8Serializer"/> class.
        /// </summary>
        static Utf8Serializer()
        {
            // This replaces the process-wide default resolver the first time the class is touched,
            // so every JsonSerializer call in the process uses these settings. The custom
            // formatters come first so timestamps win over the standard resolver, enums are
            // written as their numbers, and null members are left out.
            CompositeResolver.RegisterAndSetAsDefault(
            new IJsonFormatter[]
            {
                new TimeStampFormatter(),
                new NullableTimeStampFormatter(),
                new RawTimeStampFormatter(),
                new NullableRawTimeStampFormatter()
            },
            new[]
            {
                EnumResolver.UnderlyingValue,
                StandardResolver.AllowPrivateExcludeNull
            });
        }

        /// <summary>
        ///     Serializes the specified target.
        /// </summary>
        /// <param name="target">The target.</param>
        /// <returns></returns>
        public string Serialize(object target)
        {
            // The non-generic call serializes using the runtime type of target and the default
            // resolver set above.
            return JsonSerializer.NonGeneric.ToJsonString(target);
        }

        /// <summary>
        ///     Deserializes the specified JSON.
        /// </summary>
        /// <param name="json">The json.</param>
        /// <param name="type">The type.</param>
        /// <returns></returns>
        public object Deserialize(string json, Type type)
        {
            // The type must match the JSON shape; the default resolver registered above is
            // applied.
            return JsonSerializer.NonGeneric.Deserialize(type, json);
        }
    }
}
