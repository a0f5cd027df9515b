using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ObriNo.Core.Infrastructure.Logging
{
    /// <summary>
    ///     A logger for tests that writes all messages to a temporary log file.
    /// </summary>
    public class TestLogger : ILogger
    {
        /// <summary>
        /// One queue shared by all instances feeds a single writer task, so every test's lines end
        /// up in the same file.
        /// </summary>
        private static ConcurrentQueue<string> _messages;

        private readonly Guid _testId;

        private readonly string _loggerName;

        /// <summary>
        ///     Gets a value indicating whether this instance is debug enabled.
        /// </summary>
        public bool IsDebugEnabled => true;

        /// <summary>
        ///     Gets a value indicating whether this instance is info enabled.
        /// </summary>
        public bool IsInfoEnabled => true;

        /// <summary>
        ///     Gets a value indicating whether this instance is warn enabled.
        /// </summary>
        public bool IsWarnEnabled => true;

        /// <summary>
        ///     Gets a value indicating whether this instance is error enabled.
        /// </summary>
        public bool IsErrorEnabled => true;

        /// <summary>
        ///     Gets a value indicating whether this instance is fatal enabled.
        /// </summary>
        public bool IsFatalEnabled => true;

        /// <summary>
        /// Initializes static members of the <see cref="TestLogger"/> class.
        /// </summary>
        static TestLogger()
        {
            // The queue must exist before the writer task starts polling it.
            _messages = new ConcurrentQueue<string>();
            // The writer runs in the background for the life of the process and is never awaited.
            Task.Run(() => ProcessMessages());
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TestLogger"/> class.
        /// </summary>
        /// <param name="testId">The test identifier.</param>
        /// <param name="loggerName">Name of the logger.</param>
        public TestLogger(Guid testId, string loggerName)
        {
            _testId = testId;
            _loggerName = loggerName;
        }

        /// <summary>
        /// Processes the messages.
        /// </summary>
        private static void ProcessMessages()
        {
            // CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ObriNo"));
            // A fresh GUID in the name gives each process its own log file.
            using var fileStream = new StreamWriter(File.OpenWrite(Path.Combine(Path.Combine(Path.GetTempPath(), "ObriNo"), $"TEST-{Guid.NewGuid()}.log")));
            fileStream.AutoFlush = true;
            // The loop never exits, so the using block never disposes the writer.
            while (true)
            {
                if (_messages.TryDequeue(out var message))
                {
                    fileStream.WriteLine(message);
                }
                else
                {
                    // The queue is polled every 100 ms when it is empty, which adds up to that
                    // much delay before a line is written.
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Logs the specified message.
        /// </summary>
        /// <param name="level">The level.</param>
        /// <param name="msg">The MSG.</param>
        private void Log(string level, string msg)
        {
            // Each line is test id, local time to five fractional digits, level, logger name, then
            // message, so tests sharing the file can be filtered by id.
            _messages.Enqueue($"{_testId} {DateTime.Now:HH:mm:ss.fffff} {level} {_loggerName} {msg}");
        }

        /// <summary>
        /// Debugs the specified function.
        /// </summary>
        /// <param name="func">The function.</param>
        public void Debug(Func<string> func)
        {
            Log("DBG", func.Invoke());
        }

        /// <summary>
        /// Debugs the specified message.
        /// </summary>
        /// <param name="message">The message.</param>
        public void Debug(string message)
        {
            Log("DBG", message);
        }

        /// <summary>
        /// Debugs the format.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="data">The data.</param>
        public void DebugFormat(string message, params object[] data)
        {
            Log("DBG", string.Format(message, data));
        }

        /// <summary>
        /// Errors the specified message.
        /// </summary>
        /// <param name="message">The message.</param>
        public void Error(string message)
        {
            Log("ERR", message);
        }

        /// <summary>
        /// Errors the specified message.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="exception">The exception.</param>
        public void Error(string message, Exception exception)
        {
            Log("ERR", $"{message} {exception}");
        }

        /// <summary>
        /// Errors the format.
        /// </summary>
        /// <param name="exception">The exception.</param>
        /// <param name="message">The message.</param>
        /// <param name="data">The data.</param>
        public void ErrorFormat(Exception exception, string message, params object[] data)
        {
            Log("ERR", $"{string.Format(message, data)} {exception}");
        }

        /// <summary>
        /// Errors the format.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="data">The data.</param>
        public void ErrorFormat(string message, params object[] data)
        {
            Log("ERR", string.Format(message, data));
        }

        /// <summary>
        /// Fatals the specified error.
        /// </summary>
        /// <param name="error">The error.</param>
        /// <param name="exception">The exception.</param>
        public void Fatal(string error, Exception exception)
        {
            Log("FTL", $"{error} {exception}");
        }

        /// <summary>
        /// Fatals the specified message.
        /// </summary>
        /// <param name="message">The message.</param>
        public void Fatal(string message)
        {
            Log("FTL", message);
        }

        /// <summary>
        /// Informations the specified message.
        /// </summary>
        /// <param name="message">The message.</param>
        public void Info(string message)
        {
            Log("INF", message);
        }

        /// <summary>
        /// Informations the specified function.
        /// </summary>
        /// <param name="func">The function.</param>
        public void Info(Func<object> func)
        {
            // The null-conditional call means a null result logs an empty message instead of
            // throwing.
            Log("INF", func.Invoke()?.ToString());
        }

        /// <summary>
        /// Infoes the format.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="data">The data.</param>
        public void InfoFormat(string message, params object[] data)
        {
            Log("INF", string.Format(message, data));
        }

        /// <summary>
        /// Warns the specified message.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="exception">The exception.</param>
        public void Warn(string message, Exception exception)
        {
            Log("WRN", $"{message} {exception}");
        }

        /// <summary>
        /// Warns the specified message.
        /// </summary>
        /// <param name="message">The message.</param>
        public void Warn(string message)
        {
            Log("WRN", message);
        }

        /// <summary>
        /// Warns the specified function.
        /// </summary>
        /// <param name="func">The function.</param>
        public void Warn(Func<object> func)
        {
            Log("WRN", func.Invoke()?.ToString());
        }

        /// <summary>
        /// Warns the format.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="data">The data.</param>
        public void WarnFormat(string message, params object[] data)
        {
            Log("WRN", string.Format(message, data));
        }
    }
}
