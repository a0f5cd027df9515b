/*
 * Creates a logger per category by wrapping Log4NetLogger.LoggerFor(categoryName) in a
 * PrivenexLoggerAdapter.
 */
using ObriNo.Core.Infrastructure.Logging;

using Microsoft.Extensions.Logging;
using ILogger = Microsoft.Extensions.Logging.ILogger;


namespace ObriNo.Web.Public.Core.Infrastructure.Logging;

public class PrivenexLoggerProvider : ILoggerProvider
{
    public ILogger CreateLogger(string categoryName)
    {
        return new PrivenexLoggerAdapter(Log4NetLogger.LoggerFor(categoryName));
    }

    /// <summary>
    /// Leaves log4net running after the provider is disposed.
    /// </summary>
    public void Dispose()
    {
        // do not dispose log4net
    }
}
