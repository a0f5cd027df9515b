// Stand-in for the Utf8Json library (not served here): the object resolver, handing objects to Newtonsoft.Json.
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Utf8Json.Internal;

namespace Utf8Json.Resolvers
{
    public static class StandardResolver
    {
        /// <summary>
        /// Objects with their private members too; null members are left out.
        /// </summary>
        public static readonly IJsonFormatterResolver AllowPrivateExcludeNull = new StandardResolverInstance(true, true);

        /// <summary>
        /// Public members, nulls written; the default until another resolver is set.
        /// </summary>
        internal static readonly IJsonFormatterResolver Default = new StandardResolverInstance(false, false);
    }

    internal sealed class StandardResolverInstance : IJsonFormatterResolver, INewtonsoftResolver
    {
        private readonly bool _allowPrivate;
        private readonly bool _excludeNull;

        public StandardResolverInstance(bool allowPrivate, bool excludeNull)
        {
            _allowPrivate = allowPrivate;
            _excludeNull = excludeNull;
        }

        public IJsonFormatter<T> GetFormatter<T>()
        {
            return new NewtonsoftFormatter<T>();
        }

        public void Configure(JsonSerializerSettings settings, IJsonFormatterResolver root)
        {
            settings.NullValueHandling = _excludeNull ? NullValueHandling.Ignore : NullValueHandling.Include;
            settings.ContractResolver = _allowPrivate ? new AllowPrivateContractResolver() : new DefaultContractResolver();
            if (_allowPrivate)
            {
                settings.ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor;
            }
        }
    }
}
