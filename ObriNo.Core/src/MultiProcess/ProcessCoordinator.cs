/*
 * Keeps a child process running and listens to it over a named pipe whose name is the client id.
 * Start launches one background loop. On each pass it creates a fresh single-instance pipe server,
 * reuses the child if it is still running or launches it with the pipe name and this process's id,
 * then waits up to 10 seconds for a connection. While connected it reads lines and logs each one,
 * dropping the connection after 15 seconds of silence, an empty line or a read error, and then the
 * loop starts over. Start must run before Dispose, because Dispose cancels the token that Start
 * creates.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ObriNo.Core.Infrastructure.Logging;

namespace ObriNo.Core.MultiProcess
{
    public class ProcessCoordinator
    {
        /// <summary>
        /// Used for both the input and output buffer sizes of each pipe.
        /// </summary>
        public const int BufferSize = 1024;

        /// <summary>
        /// Set by Dispose and checked by the read loop condition.
        /// </summary>
        private bool _isDisposing;
        /// <summary>
        /// Replaced by each Start call and cancelled by Dispose.
        /// </summary>
        private CancellationTokenSource _cancellationToken;
        private readonly ILogger _logger;

        public ProcessCoordinator(ILogger logger)
        {
            _logger = logger;
        }

        public void Start(string clientPath, string clientId, string workingDirectory, params string[] args)
        {
            _logger.InfoFormat("Starting process coordinater for {0}, pipe {1}", clientPath, clientId);
            // Captured by the loop so later passes can find a child started on an earlier pass.
            int? childProcessId = null;
            _cancellationToken = new CancellationTokenSource();
            Task.Factory.StartNew(async () =>
            {
                while (!_cancellationToken.IsCancellationRequested)
                {
                    _logger.DebugFormat("Creating pipe {0}", clientId);
                    var pipe = new NamedPipeServerStream(clientId, PipeDirection.InOut, 1,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous, BufferSize, BufferSize); //Need to create a new pipe each time to facilitate multiple connections
                    _logger.DebugFormat("Waiting for connection");
                    // The wait starts before the child is looked up or launched, so the server is
                    // already listening when a newly started child tries to connect.
                    var connectTask = Task.Factory.FromAsync(pipe.BeginWaitForConnection, pipe.EndWaitForConnection, null);

                    Process childProcess = null;
                    if (childProcessId != null)
                    {
                        try
                        {
                            // GetProcessById throws if no process has that id, and the catch turns
                            // that into a fresh launch below.
                            childProcess = Process.GetProcessById(childProcessId.Value);
                            if (childProcess.HasExited)
                            {
                                childProcess = null;
                            }
                            else
                            {
                                _logger.InfoFormat("Using existing process process {0}", childProcess.Id);
                            }
                        }
                        catch (Exception)
                        {
                            childProcess = null;
                        }
                    }

                    if (childProcess == null) //first run, or process exited
                    {
                        try
                        {
                            _logger.InfoFormat("Starting process {0}, dir: {1}, args: [{2}]", clientPath, workingDirectory, args);
                            childProcess = StartProcess(clientPath, clientId, workingDirectory, args);
                        }
                        catch (Exception ex)
                        {
                            _logger.ErrorFormat(ex, "Failed to start process {0}", clientPath);
                            // A launch failure ends the whole loop, and no further pass is
                            // attempted.
                            break;
                        }
                    }

                    childProcessId = childProcess.Id;
                    bool connected = false;
                    try
                    {
                        // Waits at most 10 seconds. On timeout the pipe is disposed below, and the
                        // next pass reuses the child if it is still running.
                        await Task.WhenAny(connectTask, Task.Delay(10 * 1000));
                        if (connectTask.IsCompleted)
                        {
                            connected = true;
                        }
                        else
                        {
                            _logger.Error($"Timed out connecting pipe {clientId} [{clientPath}]", connectTask.Exception);
                        }
                    }
                    catch (ObjectDisposedException ex)
                    {
                        _logger.ErrorFormat(ex, "Error listening on pipe {0}", clientId);
                    }
                    catch (IOException ex)
                    {
                        _logger.ErrorFormat(ex, "Error listening on pipe {0}", clientId);
                    }
                    catch (Exception ex)
                    {
                        _logger.ErrorFormat(ex, "Error listening on pipe {0}", clientId);
                    }

                    var retRead = true;
                    if (connected)
                    {
                        // Disposing the reader at the end of this block also disposes the
                        // underlying pipe stream.
                        using (var reader = new StreamReader(pipe))
                        {
                            while (retRead && !_isDisposing)
                            {
                                // Reached only while the inner loop condition still holds. Once
                                // _isDisposing is set, the loop exits before this check and the
                                // child is not killed here.
                                if (_cancellationToken.IsCancellationRequested)
                                {
                                    _logger.InfoFormat("Task cancelled - ending process {0}", childProcess.Id);
                                    childProcess.Kill();
                                    return;
                                }

                                try
                                {
                                    var readTask = reader.ReadLineAsync();
                                    // The child must send a non-empty line at least every 15
                                    // seconds, or the connection is dropped.
                                    await Task.WhenAny(readTask, Task.Delay(15 * 1000));
                                    if (!readTask.IsCompleted)
                                    {
                                        retRead = false;
                                        _logger.InfoFormat("Timeout waiting for message from client {0}, ending connection",
                                            childProcess.Id);
                                        continue;
                                    }

                                    var retBytes = readTask.Result;
                                    // ReadLineAsync gives null at end of stream, so a closed pipe
                                    // ends the connection the same way an empty line does.
                                    if (string.IsNullOrEmpty(retBytes))
                                    {
                                        retRead = false;
                                        _logger.InfoFormat("No message received from client {0}, ending connection", childProcess.Id);
                                        continue;
                                    }

                                    // The line is only logged; nothing else is done with it here.
                                    _logger.DebugFormat("{0}: Received: {1}. (Thread {2})", clientId, retBytes, Thread.CurrentThread.ManagedThreadId);
                                }
                                catch (Exception ex)
                                {
                                    _logger.Warn("AsyncReceive ERROR: {0}", ex);
                                    retRead = false;
                                }

                                if (retRead)
                                {
                                    // Pauses 30 ms between reads, blocking the thread that runs
                                    // this continuation.
                                    Thread.Sleep(30);
                                }
                            }
                            _logger.InfoFormat("Client disconnected");
                        }
                    }

                    // Frees the pipe name so the next pass can create a new server under the same
                    // name, since only one instance is allowed.
                    pipe.Dispose();
                    childProcess = null;
                }
            }, _cancellationToken.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        /// <summary>
        /// Prepends --clientId and --parentProcessId to the caller's arguments and wraps any
        /// argument containing a space in quotes, so --mode=a b is passed as one quoted argument. A
        /// relative clientPath resolves against the current directory. With no working directory
        /// given, the executable's own folder is used. The window is hidden, and the ErrorDialog
        /// flag is off.
        /// </summary>
        private Process StartProcess(string clientPath, string pipeId, string workingDirectory, string[] args)
        {
            var allargs = new[]
            {
                "--clientId=" + pipeId,
                "--parentProcessId=" + Process.GetCurrentProcess().Id.ToString(),
            }.Concat(args);

            //Quote args with spaces
            var argsStr = string.Join(" ", allargs.Select(x => x.Contains(" ") ? "\"" + x + "\"" : x));

            //Resolve relative paths
            var fullClientPath = new FileInfo(clientPath).FullName;
            var fullWorkingDir = new DirectoryInfo(workingDirectory ?? Path.GetDirectoryName(fullClientPath)).FullName;

            //Start process
            var info = new ProcessStartInfo
            {
                FileName = fullClientPath,
                WorkingDirectory = fullWorkingDir,
                Arguments = argsStr,
                UseShellExecute = true,
                CreateNoWindow = true,
                LoadUserProfile = true,
                ErrorDialog = false,
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            var process = new Process
            {
                StartInfo = info
            };

            process.Start();

            return process;
        }

        public void Dispose()
        {
            // Set before cancelling, so the read loop stops at its next condition check.
            _isDisposing = true;
            _cancellationToken.Cancel();
        }
    }
}
