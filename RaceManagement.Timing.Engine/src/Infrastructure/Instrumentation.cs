/*
 * Times blocks of work for the debug log. Each Instrument call returns a Measurement whose
 * stopwatch starts when it is created. Disposing the Measurement stops the watch and logs the
 * method name, any command name and the elapsed milliseconds, e.g. "Save [Sync] took 12 ms".
 * LogException logs a warning instead.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using ObriNo.Core.Infrastructure.Logging;

namespace RaceManagement.Core.Infrastructure
{
    /// <summary>
    /// Writes the time each instrumented block took to the debug log.
    /// </summary>
    public class Instrumentation : IInstrumentation
    {
        private readonly ILogger _logger;

        public Instrumentation(ILogger logger)
        {
            _logger = logger;
        }

        public IDisposable Instrument([CallerMemberName] string methodName = null, Func<string> commandName = null)
        {
            return new Measurement(_logger, methodName, commandName);
        }

        public IDisposable Instrument(Type type, string methodName)
        {
            // A null type still concatenates, giving just ".Save" for a method named Save.
            return new Measurement(_logger, type?.Name + "." + methodName, null);
        }

        public void LogException(string message)
        {
            _logger.Warn("Instrumented exception: " + message);
        }

        private sealed class Measurement : IDisposable
        {
            private readonly ILogger _logger;
            private readonly string _methodName;
            private readonly Func<string> _commandName;
            /// <summary>
            /// Started by the field initializer, so timing runs from the Instrument call until
            /// Dispose.
            /// </summary>
            private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

            public Measurement(ILogger logger, string methodName, Func<string> commandName)
            {
                _logger = logger;
                _methodName = methodName;
                _commandName = commandName;
            }

            public void Dispose()
            {
                _stopwatch.Stop();
                // The command-name delegate runs only here, after the stop, so building its text
                // is not counted. A second Dispose logs the same line again.
                _logger.Debug(_commandName == null
                    ? $"{_methodName} took {_stopwatch.ElapsedMilliseconds} ms"
                    : $"{_methodName} [{_commandName()}] took {_stopwatch.ElapsedMilliseconds} ms");
            }
        }
    }
}
