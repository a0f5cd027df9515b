using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using log4net;

namespace ObriNo.Core.Infrastructure.Logging
{
    /// <summary>
    ///     Defines a Log4Net logger.
    /// </summary>
    public class Log4NetLogger : ILogger
    {
        /// <summary>
        /// The cache holds weak references, so an unused logger can be collected and rebuilt on a
        /// later request. Writes to one name may race; the last stored reference wins.
        /// </summary>
        private static readonly IDictionary<string, WeakReference<ILogger>> Loggers =
            new ConcurrentDictionary<string, WeakReference<ILogger>>();

        private readonly ILog _log;

        /// <summary>
        ///     Loggers for.
        /// </summary>
        /// <param name="t">Type of the.</param>
        /// <returns></returns>
        public static ILogger LoggerFor(Type t)
        {
            // A type is keyed by its FullName, so LoggerFor(typeof(X)) and LoggerFor("Ns.X") share
            // one entry.
            return LoggerFor(t.FullName);
        }

        /// <summary>
        ///     Loggers for.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public static ILogger LoggerFor<T>()
        {
            return LoggerFor(typeof(T));
        }

        /// <summary>
        ///     Loggers for.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns></returns>
        public static ILogger LoggerFor(string name)
        {
            // A hit needs both a cached entry and a live target; a collected entry falls through
            // and is replaced.
            if (Loggers.TryGetValue(name, out var logger) &&
                logger.TryGetTarget(out var output))
            {
                return output;
            }

            // The repository is picked from the calling assembly, which here is this assembly when
            // reached through the Type or generic overloads.
            var newLogger = new Log4NetLogger(LogManager.GetLogger(Assembly.GetCallingAssembly(), name));
            // The indexer overwrites any dead or concurrently added entry for the same name.
            Loggers[name] = new WeakReference<ILogger>(newLogger);
            return newLogger;
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="Log4NetLogger" /> class.
        /// </summary>
        /// <param name="log">The log.</param>
        private Log4NetLogger(ILog log)
        {
            _log = log;
        }

        /// <summary>
        ///     Gets a value indicating whether this instance is debug enabled.
        /// </summary>
        /// <value>
        ///     <c>true</c> if this instance is debug enabled; otherwise, <c>false</c>.
        /// </value>
        public bool IsDebugEnabled => _log.IsDebugEnabled;

        /// <summary>
        ///     Gets a value indicating whether this instance is info enabled.
        /// </summary>
        /// <value>
        ///     <c>true</c> if this instance is info enabled; otherwise, <c>false</c>.
        /// </value>
        public bool IsInfoEnabled => _log.IsInfoEnabled;

        /// <summary>
        ///     Gets a value indicating whether this instance is warn enabled.
        /// </summary>
        /// <value>
        ///     <c>true</c> if this instance is warn enabled; otherwise, <c>false</c>.
        /// </value>
        public bool IsWarnEnabled => _log.IsWarnEnabled;

        /// <summary>
        ///     Gets a value indicating whether this instance is error enabled.
        /// </summary>
        /// <value>
        ///     <c>true</c> if this instance is error enabled; otherwise, <c>false</c>.
        /// </value>
        public bool IsErrorEnabled => _log.IsErrorEnabled;

        /// <summary>
        ///     Gets a value indicating whether this instance is fatal enabled.
        /// </summary>
        /// <value>
        ///     <c>true</c> if this instance is fatal enabled; otherwise, <c>false</c>.
        /// </value>
        public bool IsFatalEnabled => _log.IsFatalEnabled;

        /// <summary>
        ///     Informations the specified message.
        /// </summary>
        /// <param name="message">The message.</param>
        public void Info(string message)
        {
            // Every write is checked against the level first, so a disabled level skips the call.
            if (_log.IsInfoEnabled)
            {
                _log.Info(message);
            }
        }

        /// <summary>
        ///     Errors the specified message.
        /// </summary>
        /// <param name="message">The message.</param>
        public void Error(string message)
        {
            if (_log.IsErrorEnabled)
            {
                _log.Error(message);
            }
        }

        /// <summary>
        ///     Warns the specified message.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="exception">The exception.</param>
        public void Warn(string message, Exception exception)
        {
            if (_log.IsWarnEnabled)
            {
                _log.Warn(message, exception);
            }
        }

        /// <summary>
        ///     Warns the specified message.
        /// </summary>
        /// <param name="message">The message.</param>
        public void Warn(string message)
        {
            if (_log.IsWarnEnabled)
            {
                _log.Warn(message);
            }
        }

        /// <summary>
        ///     Warns the format.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="data">The data.</param>
        public void WarnFormat(string message, params object[] data)
        {
            if (_log.IsWarnEnabled)
            {
                _log.WarnFormat(message, data);
            }
        }

        /// <summary>
        ///     Errors the format.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="data">The data.</param>
        public void ErrorFormat(string message, params object[] data)
        {
            if (_log.IsErrorEnabled)
            {
                _log.ErrorFormat(message, data);
            }
        }

        /// <summary>
        ///     Informations the specified function.
        /// </summary>
        /// <param name="func">The function.</param>
        public void Info(Func<object> func)
        {
            // The delegate is only invoked when Info is enabled, so costly messages are not built
            // otherwise.
            if (_log.IsInfoEnabled)
            {
                _log.Info(func.Invoke());
            }
        }

        /// <summary>
        ///     Debugs the specified function.
        /// </summary>
        /// <param name="func">The function.</param>
        public void Debug(Func<string> func)
        {
            // The func is run only if Debug is enabled.
            if (_log.IsDebugEnabled)
            {
                _log.Debug(func.Invoke());
            }
        }

        /// <summary>
        ///     Debugs the specified message.
        /// </summary>
        /// <param name="message">The message.</param>
        public void Debug(string message)
        {
            if (_log.IsDebugEnabled)
            {
                _log.Debug(message);
            }
        }

        /// <summary>
        ///     Warns the specified function.
        /// </summary>
        /// <param name="func">The function.</param>
        public void Warn(Func<object> func)
        {
            // The func is run only if Warn is enabled.
            if (_log.IsWarnEnabled)
            {
                _log.Warn(func.Invoke());
            }
        }

        /// <summary>
        ///     Errors the specified message.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="exception">The exception.</param>
        public void Error(string message, Exception exception)
        {
            if (_log.IsErrorEnabled)
            {
                _log.Error(message, exception);
            }
        }

        /// <summary>
        ///     Fatals the specified message.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="exception">The exception.</param>
        public void Fatal(string message, Exception exception)
        {
            if (_log.IsFatalEnabled)
            {
                _log.Fatal(message, exception);
            }
        }

        /// <summary>
        ///     Fatals the specified message.
        /// </summary>
        /// <param name="message">The message.</param>
        public void Fatal(string message)
        {
            if (_log.IsFatalEnabled)
            {
                _log.Fatal(message);
            }
        }

        /// <summary>
        ///     Debugs the format.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="data">The data.</param>
        public void DebugFormat(string message, params object[] data)
        {
            if (_log.IsDebugEnabled)
            {
                _log.DebugFormat(message, data);
            }
        }

        /// <summary>
        ///     Infoes the format.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="data">The data.</param>
        public void InfoFormat(string message, params object[] data)
        {
            if (_log.IsInfoEnabled)
            {
                _log.InfoFormat(message, data);
            }
        }

        /// <summary>
        ///     Errors the format.
        /// </summary>
        /// <param name="exception">The exception.</param>
        /// <param name="message">The message.</param>
        /// <param name="data">The data.</param>
        public void ErrorFormat(Exception exception, string message, params object[] data)
        {
            if (_log.IsErrorEnabled)
            {
                // The text is formatted here because the exception must be passed alongside it; a
                // format string that does not match data throws FormatException.
                _log.Error(string.Format(message, data), exception);
            }
        }
    }
}
