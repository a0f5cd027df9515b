using System;

namespace ObriNo.Core.Infrastructure.Logging
{
    /// <summary>
    ///     Creates loggers by type or by name.
    /// </summary>
    public interface IPrivenexLoggerFactory
    {
        ILogger LoggerFor(Type t);

        ILogger LoggerFor<T>();

        ILogger LoggerFor(string name);
    }
}
