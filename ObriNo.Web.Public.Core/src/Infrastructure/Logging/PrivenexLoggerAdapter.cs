/*
 * Adapts ASP.NET Core's ILogger to the project logger passed in through the primary constructor.
 * IsEnabled maps each level to that logger's matching switch. Log checks IsEnabled first, so the
 * formatter runs only for enabled levels. Scopes are not kept: BeginScope returns null.
 */
using Microsoft.Extensions.Logging;

namespace ObriNo.Web.Public.Core.Infrastructure.Logging;

/// <summary>
/// Hands ASP.NET Core log entries to a project logger; Trace goes out as Debug and Critical as
/// Fatal.
/// </summary>
public class PrivenexLoggerAdapter(ObriNo.Core.Infrastructure.Logging.ILogger logger) : ILogger
{
    public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;

    /// <summary>
    /// LogLevel.None and any unlisted value give false, so their entries are dropped.
    /// </summary>
    public bool IsEnabled(LogLevel logLevel) => logLevel switch
    {
        LogLevel.Trace or LogLevel.Debug => logger.IsDebugEnabled,
        LogLevel.Information => logger.IsInfoEnabled,
        LogLevel.Warning => logger.IsWarnEnabled,
        LogLevel.Error => logger.IsErrorEnabled,
        LogLevel.Critical => logger.IsFatalEnabled,
        _ => false
    };

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
    {
        if (!IsEnabled(logLevel))
        {
            return;
        }

        var message = formatter(state, exception);
        switch (logLevel)
        {
            case LogLevel.Trace:
            case LogLevel.Debug:
                // Debug and Info take only a message here, so the exception's text is appended
                // after a space; Warning and above pass it separately.
                logger.Debug(exception == null ? message : message + " " + exception);
                break;
            case LogLevel.Information:
                logger.Info(exception == null ? message : message + " " + exception);
                break;
            case LogLevel.Warning:
                logger.Warn(message, exception);
                break;
            case LogLevel.Error:
                logger.Error(message, exception);
                break;
            case LogLevel.Critical:
                logger.Fatal(message, exception);
                break;
        }
    }
}
