// Stand-in for the Utf8Json library (not served here): the formatter contracts ObriNo.Core implements.
using System;

namespace Utf8Json
{
    /// <summary>
    /// Marks a formatter that can be registered with a resolver.
    /// </summary>
    public interface IJsonFormatter
    {
    }

    /// <summary>
    /// Writes and reads values of one type.
    /// </summary>
    public interface IJsonFormatter<T> : IJsonFormatter
    {
        void Serialize(ref JsonWriter writer, T value, IJsonFormatterResolver formatterResolver);

        T Deserialize(ref JsonReader reader, IJsonFormatterResolver formatterResolver);
    }

    /// <summary>
    /// Finds the formatter for a type; null when this resolver has none.
    /// </summary>
    public interface IJsonFormatterResolver
    {
        IJsonFormatter<T> GetFormatter<T>();
    }

    public static class JsonFormatterResolverExtensions
    {
        /// <summary>
        /// Gets the formatter for T, throwing when the resolver has none.
        /// </summary>
        public static IJsonFormatter<T> GetFormatterWithVerify<T>(this IJsonFormatterResolver resolver)
        {
            var formatter = resolver.GetFormatter<T>();
            if (formatter == null)
            {
                throw new FormatterNotRegisteredException(typeof(T).FullName + " has no formatter in resolver " + resolver.GetType().Name);
            }
            return formatter;
        }
    }

    public class FormatterNotRegisteredException : Exception
    {
        public FormatterNotRegisteredException(string message) : base(message)
        {
        }
    }
}
