// Stand-in for the Utf8Json library (not served here): a resolver made of registered formatters, then other resolvers.
using System.Collections.Generic;
using Newtonsoft.Json;
using Utf8Json.Internal;

namespace Utf8Json.Resolvers
{
    public static class CompositeResolver
    {
        /// <summary>
        /// Makes the formatters (first) and the resolvers (in order) the process-wide default resolver.
        /// </summary>
        public static void RegisterAndSetAsDefault(IJsonFormatter[] formatters, IJsonFormatterResolver[] resolvers)
        {
            JsonSerializer.SetDefaultResolver(new CompositeResolverInstance(formatters, resolvers));
        }
    }

    internal sealed class CompositeResolverInstance : IJsonFormatterResolver, INewtonsoftResolver
    {
        private readonly IJsonFormatter[] _formatters;
        private readonly IJsonFormatterResolver[] _resolvers;

        public CompositeResolverInstance(IJsonFormatter[] formatters, IJsonFormatterResolver[] resolvers)
        {
            _formatters = formatters ?? new IJsonFormatter[0];
            _resolvers = resolvers ?? new IJsonFormatterResolver[0];
        }

        public IJsonFormatter<T> GetFormatter<T>()
        {
            foreach (var formatter in _formatters)
            {
                if (formatter is IJsonFormatter<T> typed)
                {
                    return typed;
                }
            }
            foreach (var resolver in _resolvers)
            {
                var found = resolver.GetFormatter<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        public void Configure(JsonSerializerSettings settings, IJsonFormatterResolver root)
        {
            // The registered formatters come first, so they win over what the resolvers set up.
            settings.Converters.Add(new RegisteredFormatterConverter(_formatters, root));
            foreach (var resolver in _resolvers)
            {
                (resolver as INewtonsoftResolver)?.Configure(settings, root);
            }
        }
    }
}
