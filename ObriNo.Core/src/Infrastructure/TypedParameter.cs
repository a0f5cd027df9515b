using Castle.MicroKernel;

namespace ObriNo.Core.Infrastructure
{
    /// <summary>
    /// A value for the constructor parameter of type T, whatever that parameter is called.
    /// </summary>
    public class TypedParameter<T> : ResolutionParameter
    {
        private readonly T _value;

        public TypedParameter(T value)
        {
            _value = value;
        }

        internal override Arguments ToArguments()
        {
            return new Arguments().AddTyped(typeof(T), _value);
        }
    }
}
