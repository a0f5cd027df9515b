using Castle.MicroKernel;

namespace ObriNo.Core.Infrastructure
{
    /// <summary>
    /// The name of the logger being resolved, passed as the "loggerName" argument that the
    /// service's loggers are named by.
    /// </summary>
    public class NamedParameter<T> : ResolutionParameter
    {
        private const string LoggerNameArgument = "loggerName";

        private readonly T _value;

        public NamedParameter(T value)
        {
            _value = value;
        }

        internal override Arguments ToArguments()
        {
            return new Arguments().AddNamed(LoggerNameArgument, _value);
        }
    }
}
