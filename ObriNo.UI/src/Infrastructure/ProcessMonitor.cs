/*
 * Starts or attaches to an external service process, publishes its lifecycle as ProcessState
 * values and relays selected lines of its standard output as startup messages. Attach reuses a
 * tracked live process, else adopts a running process of the same name, else launches the
 * executable with a wait-lock name as its argument and reads its output. The exit handler
 * publishes Stopped and, unless ShutDown has been called, schedules a delayed restart when the
 * process had reached Started. ShutDown signals each process through its named event, waits
 * briefly for it to exit and then detaches it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure.Logging;

namespace ObriNo.UI.Infrastructure
{
    public class ProcessMonitor : IProcessMonitor
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Keyed by the executable file name as passed to Attach; each value pairs the process with
        /// the wait-lock name built for it, which only a launched process receives as its argument.
        /// </summary>
        private readonly Dictionary<string, Tuple<Process, string>> _attachedProcesses = new Dictionary<string, Tuple<Process, string>>();
        /// <summary>
        /// Maps a process id to its full executable path; the exit handler reads it to know what to
        /// restart.
        /// </summary>
        private readonly Dictionary<int, string> _processPaths = new Dictionary<int, string>();
        private readonly Subject<string> _startupMessages = new Subject<string>();
        private readonly Subject<ProcessState> _stateChangedObservers = new Subject<ProcessState>();

        /// <summary>
        /// Set once by ShutDown; after that, exits neither change the state nor trigger restarts.
        /// </summary>
        private bool _shutDown;
        /// <summary>
        /// Shared by Attach and the event handlers; it decides which output-driven transitions are
        /// allowed and whether an exit leads to a restart.
        /// </summary>
        private ProcessState _state;

        public ProcessMonitor(ILogger logger)
        {
            _logger = logger;
        }

        public IObservable<string> StartupMessages => _startupMessages;

        public IObservable<ProcessState> StateChanged => _stateChangedObservers;

        public void Attach(string processExecutable, string processPath)
        {
            var resolvedExecutable = Path.Combine(processPath, processExecutable);

            Tuple<Process, string> attachedProcess;
            Process process = null;

            if (_attachedProcesses.TryGetValue(processExecutable, out attachedProcess))
            {
                process = attachedProcess.Item1;
            }

            // A tracked process that is still running makes Attach return without change, so
            // repeated calls do not start a second copy.
            if (process != null)
            {
                // Refresh drops cached process information, so HasExited reflects the current
                // status.
                process.Refresh();

                if (!process.HasExited)
                {
                    return;
                }
            }

            // Process names carry no extension, so "Timing.exe" is searched as "Timing" and gives
            // the wait-lock name "Timing_waitLock".
            var processName = Path.GetFileNameWithoutExtension(processExecutable);
            process = FindProcess(processName);
            var waitLockName = $"{processName}_waitLock";
            
            if (process == null)
            {
                try
                {   
                    _logger.Info("Attempting to start process " + resolvedExecutable);
                    
                    // Redirecting output and error requires UseShellExecute to be false, and
                    // EnableRaisingEvents is needed for Exited to fire.
                    process = new Process
                    {
                        StartInfo = new ProcessStartInfo
                        {
                            FileName = resolvedExecutable,
                            WorkingDirectory = Path.GetDirectoryName(resolvedExecutable),
                            Arguments = waitLockName,
                            UseShellExecute = false,
                            CreateNoWindow = true,
                            LoadUserProfile = true,
                            ErrorDialog = false,
                            RedirectStandardError = true,
                            RedirectStandardOutput = true,
                            WindowStyle = ProcessWindowStyle.Hidden
                        },
                        EnableRaisingEvents = true
                    };
                    process.Exited += TimingServiceProcessOnExited;
                    process.OutputDataReceived += TimingServiceOutputReceived;
                    process.ErrorDataReceived += TimingServiceErrored;
                    
                    // Starting is published before Start, so the output handler's failure check
                    // already sees it when the service writes its first lines.
                    _state = ProcessState.Starting;
                    _stateChangedObservers.OnNext(_state);
                    
                    process.Start();
                    // The asynchronous reads feed the output and error handlers line by line and
                    // can only begin after Start.
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                }
                catch (Exception e)
                {
                    _logger.Error("Failed to start process " + resolvedExecutable, e);
                    // Rethrowing skips the map updates below, so a failed launch leaves nothing
                    // tracked.
                    throw;
                }
            }
            else
            {
                try
                {
                    // An adopted process gets no output handlers, so its state is set to Started
                    // directly rather than waiting for the ready line.
                    process.EnableRaisingEvents = true;
                    process.Exited += TimingServiceProcessOnExited;
                    _state = ProcessState.Started;
                    _stateChangedObservers.OnNext(_state);
                }
                catch (Exception e)
                {
                    _logger.Error($"Failed to attach to process {process.Id} {process.ProcessName}", e);
                    throw;
                }
            }

            // Runs for launched and adopted processes alike, replacing any entry left by an
            // earlier process that has exited.
            _attachedProcesses[processExecutable] = Tuple.Create(process, waitLockName);
            _processPaths[process.Id] = resolvedExecutable;
        }

        private Process FindProcess(string processName)
        {
            // Returns the first process with that name that is still running; a process whose
            // status cannot be read is logged at info level and skipped.
            Process[] processes = Process.GetProcessesByName(processName);

            foreach (Process process in processes)
            {
                try
                {
                    process.Refresh();

                    if (!process.HasExited)
                    {
                        return process;
                    }
                }
                catch (Exception e)
                {
                    _logger.Info($"Failed to check status of process {process.Id} [{process.ProcessName}]. Error: {e}");
                }
            }

            return null;
        }

        private void TimingServiceOutputReceived(object sender, DataReceivedEventArgs e)
        {
            // Blank lines, and the null Data that arrives when the stream closes, are ignored.
            if (string.IsNullOrWhiteSpace(e.Data))
            {
                return;
            }

            // Only an exact match counts, and it moves the state to Started from any state.
            if (e.Data == "TimingService Stated")
            {
                _state = ProcessState.Started;
                _stateChangedObservers.OnNext(_state);
            }
            else if (e.Data == "TimingService Failed" && (_state == ProcessState.Starting || _state == ProcessState.Stopped))
            {
                // A failure line counts only while Starting or Stopped, so it never replaces a
                // Started state.
                _state = ProcessState.StartupFailed;
                _stateChangedObservers.OnNext(_state);
            }
            else if (e.Data.StartsWith("DB Upgrade"))
            {
                // Every line starting with "DB Upgrade" becomes one message: the exact completion
                // line maps to a fixed text, failure lines pass through with their detail, and
                // anything else reports progress.
                if (e.Data == "DB Upgrade complete")
                {
                    _startupMessages.OnNext("Database upgrade complete");
                }
                else if (e.Data.StartsWith("DB Upgrade failed"))
                {
                    _startupMessages.OnNext(e.Data);
                }
                else
                {
                    _startupMessages.OnNext("Upgrading database");
                }
            }
            else if (e.Data == "Initializing timing")
            {
                // Passed through unchanged; any other output line is not published.
                _startupMessages.OnNext(e.Data);
            }
        }

        private void TimingServiceErrored(object sender, DataReceivedEventArgs e)
        {
            // Standard error lines are only logged at debug level and never change the state.
            _logger.DebugFormat("Timing service error: {0}", e.Data);
        }

        private void TimingServiceProcessOnExited(object sender, EventArgs eventArgs)
        {
            if (!_shutDown)
            {
                // The state before the exit decides the restart: only a process that had reached
                // Started is restarted, so one that dies while Starting is not relaunched.
                var oldState = _state;
                _state = ProcessState.Stopped;
                _stateChangedObservers.OnNext(_state);

                if (!(sender is Process process))
                {
                    return;
                }

                // Only processes recorded by Attach have a path to restart from.
                if (_processPaths.TryGetValue(process.Id, out var fileName) && oldState == ProcessState.Started)
                {
                    // Not awaited; after 10000 ms Attach runs again on whichever thread resumes
                    // the delay.
                    Restart(fileName, 10000).NotAwaited(_logger);
                }
            }
        }

        private async Task Restart(string fileName, int delayInMilliseconds)
        {
            // Awaiting the delay hands control straight back to the exit handler.
            await Task.Delay(delayInMilliseconds);
            // Splits the stored path back up because Attach combines them again, e.g.
            // "C:\svc\Timing.exe" gives "C:\svc" and "Timing.exe".
            var processPath = Path.GetDirectoryName(fileName);
            var processExecutable = Path.GetFileName(fileName);
            // Attach either relaunches the service or adopts a copy that was started in the
            // meantime; any exception it throws faults the returned task.
            Attach(processExecutable, processPath);
        }

        /// <summary>
        /// Only unhooks exit events and forgets the processes; they keep running. The keys are
        /// copied because Detach removes entries while this loops.
        /// </summary>
        public void DetachAll()
        {
            foreach (string processExecutable in _attachedProcesses.Keys.ToList())
            {
                Detach(processExecutable);
            }
        }

        public void Detach(string processExecutable)
        {
            if (_attachedProcesses.TryGetValue(processExecutable, out var process))
            {
                // Only the exit handler is removed: the output handlers stay attached, the process
                // keeps running and its id stays in _processPaths.
                process.Item1.Exited -= TimingServiceProcessOnExited;
                _attachedProcesses.Remove(processExecutable);
            }
        }

        public void ShutDown()
        {
            // Set first, so exits caused by the signal below neither publish Stopped nor trigger a
            // restart.
            _shutDown = true;

            // trap the 'close' process so we can request clean shut down
            foreach (string processExecutable in _attachedProcesses.Keys.ToList())
            {
                if (_attachedProcesses.TryGetValue(processExecutable, out var process))
                {
                    var exitProcess = process.Item1;
                    
                    // Opens or creates the named auto-reset event whose name the launched process
                    // received, then sets it to request a clean shutdown.
                    var waitIfRunning = new EventWaitHandle(false, EventResetMode.AutoReset, process.Item2);
                    waitIfRunning.Set();
                    // Waits at most 2000 ms, then detaches whether or not the process has exited.
                    exitProcess.WaitForExit(2000);
                    Detach(processExecutable);
                }
            }
        }
    }
}
