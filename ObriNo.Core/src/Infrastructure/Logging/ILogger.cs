/*
 * Declares logging at five levels, debug through fatal, each with a flag that says whether the
 * level is on, so a caller can skip building a message that would be dropped.
 */
using System;

namespace ObriNo.Core.Infrastructure.Logging
{
    /// <summary>
    ///     Defines a logger.
    /// </summary>
    public interface ILogger
    {
        bool IsDebugEnabled { get; }

        bool IsInfoEnabled { get; }

        bool IsWarnEnabled { get; }

        bool IsErrorEnabled { get; }

        bool IsFatalEnabled { get; }

        void Debug(string message);

        /// <summary>
        /// The message comes as a delegate, so building its text can be left to the logger; this
        /// overload returns a string, the Info and Warn ones an object.
        /// </summary>
        void Debug(Func<string> func);

        void DebugFormat(string message, params object[] data);

        void Info(string message);

        void Info(Func<object> func);

        void InfoFormat(string message, params object[] data);

        void Warn(string message);

        void Warn(string message, Exception exception);

        void Warn(Func<object> func);

        void WarnFormat(string message, params object[] data);

        void Error(string message);

        void Error(string message, Exception exception);

        void ErrorFormat(string message, params object[] data);

        /// <summary>
        /// The exception comes before the format text here, so it cannot be taken as one of the
        /// params values.
        /// </summary>
        void ErrorFormat(Exception exception, string message, params object[] data);

        void Fatal(string message);

        void Fatal(string message, Exception exception);
    }
}
