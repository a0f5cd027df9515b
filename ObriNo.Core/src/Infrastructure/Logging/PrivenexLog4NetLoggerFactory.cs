using System;

namespace ObriNo.Core.Infrastructure.Logging
{
    /// <summary>
    ///     Creates Log4Net loggers.
    /// </summary>
    public class PrivenexLog4NetLoggerFactory : IPrivenexLoggerFactory
    {
        /// <summary>
        ///     Gets the logger for.
        /// </summary>
        /// <param name="t">The t.</param>
        /// <returns></returns>
        public ILogger LoggerFor(Type t)
        {
            // Every overload delegates to the static cache in Log4NetLogger, so loggers are shared
            // per name.
            return Log4NetLogger.LoggerFor(t);
        }

        /// <summary>
        ///     Gets the logger for.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public ILogger LoggerFor<T>()
        {
            // The generic form keys on the type's full name.
            return Log4NetLogger.LoggerFor<T>();
        }

        /// <summary>
        ///     Gets the logger for.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns></returns>
        public ILogger LoggerFor(string name)
        {
            return Log4NetLogger.LoggerFor(name);
        }
    }
}
