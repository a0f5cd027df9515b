using Castle.MicroKernel;

namespace ObriNo.Core.Infrastructure
{
    /// <summary>
    /// A constructor argument matched by its type, for IResolutionContext.Resolve(args): the
    /// resolved component's constructor parameter of type T gets the value.
    /// </summary>
    public class ExplicitConstructorArgument<T> : ResolutionParameter
    {
        private readonly T _value;

        public ExplicitConstructorArgument(T value)
        {
            _value = value;
        }

        internal override Arguments ToArguments()
        {
            return new Arguments().AddTyped(typeof(T), _value);
        }
    }
}
