/*
 * Connects as a client to a local named pipe named by the client id and writes a line naming
 * itself every five seconds until cancelled or disconnected. Start creates the cancellation source
 * and launches one long-running task. Stop cancels that source, and so does a handler on the
 * parent process's Exited event, so the client also ends when the parent goes away. Start must run
 * before Stop, because Stop uses the source Start creates.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ObriNo.Core.Infrastructure.Logging;

namespace ObriNo.Core.MultiProcess
{
    public class ProcessController
    {
        private readonly string _clientId;
        private readonly int _parentProcessId;
        private readonly ILogger _logger;
        /// <summary>
        /// Replaced on each Start; Stop cancels the current source, while the parent monitor keeps
        /// the one it was given when it was set up.
        /// </summary>
        private CancellationTokenSource _cancellationToken;

        public ProcessController(string clientId, int parentProcessId, ILogger logger)
        {
            _clientId = clientId;
            _parentProcessId = parentProcessId;
            _logger = logger;
        }

        public Task Start()
        {
            _cancellationToken = new CancellationTokenSource();
            // The token is also passed to StartNew, so a source cancelled before the task begins
            // keeps the body from running.
            return Task.Factory.StartNew(() =>
            {
                try
                {
                    // Runs before connecting, so a parent that has already exited cancels the
                    // source before any connection attempt.
                    InitializeParentProcessMonitor(_cancellationToken);
                    _logger.Info($"Starting IPC client for {_clientId}");
                    var pipeClient = new NamedPipeClientStream(".", _clientId, PipeDirection.InOut,
                        PipeOptions.Asynchronous);

                    try
                    {
                        // Waits up to 5000 ms; a failure is only logged, and the loop below then
                        // ends at once because IsConnected is false.
                        pipeClient.Connect(5000);
                        _logger.Info($"Connected to IPC server. {_clientId}");
                    }
                    catch (Exception ex)
                    {
                        _logger.Error($"StartIPC Error for {ex}");
                    }

                    try
                    {
                        var writer = new StreamWriter(pipeClient, Encoding.UTF8, 1024, true);
                        while (!_cancellationToken.IsCancellationRequested && pipeClient.IsConnected)
                        {
                            writer.WriteLine($"Message from {_clientId}");
                            writer.Flush();
                            // The token is checked only between writes, so after Stop the loop can
                            // keep running for up to five seconds.
                            Thread.Sleep(5000);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Error($"pipeClient is disonnected for {_clientId}", ex);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error("Unable to start ProcessController", ex);
                }
            }, _cancellationToken.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        public void Stop()
        {
           _logger.Info("Stopping process");
            _cancellationToken.Cancel();
        }

        private void InitializeParentProcessMonitor(CancellationTokenSource cancellationToken)
        {
            try
            {
                var process = Process.GetProcessById(_parentProcessId);
                // A parent id that no longer exists throws from GetProcessById, which is only
                // logged and leaves no monitor attached.
                if (process.HasExited)
                {
                    _logger.Warn($"Parent process ({_parentProcessId}) has exited");
                    cancellationToken.Cancel();
                }
                else
                {
                    // Without this the Exited event is not raised.
                    process.EnableRaisingEvents = true;
                    process.Exited += (sender, args) =>
                    {
                        _logger.Warn($"Exetid event handled for parent process ({_parentProcessId}) has exited");
                        cancellationToken.Cancel();
                    };
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error monitoring parent", ex);
            }
        }
    }
} 
