using System;

namespace ObriNo.Core.Infrastructure.Logging
{
    /// <summary>
    ///     A null logger.
    /// </summary>
    public class NullLogger : ILogger
    {
        /// <summary>
        ///     Gets the instance.
        /// </summary>
        /// <value>
        ///     The instance.
        /// </value>
        public static readonly NullLogger Instance = new NullLogger();

        /// <summary>
        ///     Gets a value indicating whether this instance is debug enabled.
        /// </summary>
        /// <value>
        ///     <c>true</c> if this instance is debug enabled; otherwise, <c>false</c>.
        /// </value>
        public bool IsDebugEnabled => true;

        /// <summary>
        ///     Gets a value indicating whether this instance is info enabled.
        /// </summary>
        /// <value>
        ///     <c>true</c> if this instance is info enabled; otherwise, <c>false</c>.
        /// </value>
        public bool IsInfoEnabled => true;

        /// <summary>
        ///     Gets a value indicating whether this instance is warn enabled.
        /// </summary>
        /// <value>
        ///     <c>true</c> if this instance is warn enabled; otherwise, <c>false</c>.
        /// </value>
        public bool IsWarnEnabled => true;

        /// <summary>
        ///     Gets a value indicating whether this instance is error enabled.
        /// </summary>
        /// <value>
        ///     <c>true</c> if this instance is error enabled; otherwise, <c>false</c>.
        /// </value>
        public bool IsErrorEnabled => true;

        /// <summary>
        ///     Gets a value indicating whether this instance is fatal enabled.
        /// </summary>
        /// <value>
        ///     <c>true</c> if this instance is fatal enabled; otherwise, <c>false</c>.
        /// </value>
        public bool IsFatalEnabled => true;

        /// <summary>
        ///     Informations the specified message.
        /// </summary>
        /// <param name="message">The message.</param>
        public void Info(string message)
        {
        }

        /// <summary>
        ///     Errors the specified message.
        /// </summary>
        /// <param name="message">The message.</param>
        public void Error(string message)
        {
        }

        /// <summary>
        ///     Errors the specified message.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="exception">The exception.</param>
        public void Error(string message, Exception exception)
        {
        }

        /// <summary>
        ///     Infoes the format.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="data">The data.</param>
        public void InfoFormat(string message, params object[] data)
        {
        }

        /// <summary>
        ///     Debugs the format.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="data">The data.</param>
        public void DebugFormat(string message, params object[] data)
        {
        }

        /// <summary>
        ///     Errors the format.
        /// </summary>
        /// <param name="exception">The exception.</param>
        /// <param name="message">The message.</param>
        /// <param name="data">The data.</param>
        public void ErrorFormat(Exception exception, string message, params object[] data)
        {
        }

        /// <summary>
        ///     Warns the specified message.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="exception">The exception.</param>
        public void Warn(string message, Exception exception)
        {
        }

        /// <summary>
        ///     Warns the specified message.
        /// </summary>
        /// <param name="message">The message.</param>
        public void Warn(string message)
        {
        }

        /// <summary>
        ///     Warns the format.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="data">The data.</param>
        public void WarnFormat(string message, params object[] data)
        {
        }

        /// <summary>
        ///     Errors the format.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="data">The data.</param>
        public void ErrorFormat(string message, params object[] data)
        {
        }

        /// <summary>
        ///     Informations the specified function.
        /// </summary>
        /// <param name="func">The function.</param>
        public void Info(Func<object> func)
        {
        }

        /// <summary>
        ///     Debugs the specified function.
        /// </summary>
        /// <param name="func">The function.</param>
        public void Debug(Func<string> func)
        {
        }

        /// <summary>
        ///     Debugs the specified message.
        /// </summary>
        /// <param name="message">The message.</param>
        public void Debug(string message)
        {
        }

        /// <summary>
        ///     Warns the specified function.
        /// </summary>
        /// <param name="func">The function.</param>
        public void Warn(Func<object> func)
        {
        }

        /// <summary>
        ///     Fatals the specified error.
        /// </summary>
        /// <param name="error">The error.</param>
        /// <param name="exception">The exception.</param>
        public void Fatal(string error, Exception exception)
        {
        }

        /// <summary>
        ///     Fatals the specified message.
        /// </summary>
        /// <param name="message">The message.</param>
        public void Fatal(string message)
        {
        }
    }
}
