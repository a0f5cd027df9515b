using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Windows;

namespace ObriNo.Core.UI.Infrastructure
{
    /// <summary>
    /// Keeps one instance of the application per user: the first instance holds a named mutex and
    /// listens on a named pipe; a later instance sends its command line through the pipe to the
    /// first one, whose SignalExternalCommandLineArgs runs on its UI thread.
    /// </summary>
    public static class SingleInstance<TApplication>
        where TApplication : Application, ISingleInstanceApp
    {
        private static Mutex _singleInstanceMutex;
        private static CancellationTokenSource _listening;

        /// <summary>
        /// Returns true for the first instance; a later instance signals the first and gets false.
        /// </summary>
        public static bool InitializeAsFirstInstance(string uniqueName)
        {
            var applicationIdentifier = uniqueName + Environment.UserName;
            var pipeName = applicationIdentifier.Replace('\\', '_');

            _singleInstanceMutex = new Mutex(true, applicationIdentifier, out var firstInstance);
            if (firstInstance)
            {
                _listening = new CancellationTokenSource();
                var thread = new Thread(() => Listen(pipeName, _listening.Token)) { IsBackground = true, Name = "SingleInstance" };
                thread.Start();
            }
            else
            {
                SignalFirstInstance(pipeName, Environment.GetCommandLineArgs());
            }

            return firstInstance;
        }

        public static void Cleanup()
        {
            _listening?.Cancel();
            _listening = null;

            if (_singleInstanceMutex != null)
            {
                _singleInstanceMutex.Close();
                _singleInstanceMutex = null;
            }
        }

        private static void Listen(string pipeName, CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    using (var server = new NamedPipeServerStream(pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                    {
                        server.WaitForConnectionAsync(cancellationToken).GetAwaiter().GetResult();
                        using (var reader = new StreamReader(server))
                        {
                            var args = new List<string>();
                            string line;
                            while ((line = reader.ReadLine()) != null)
                            {
                                args.Add(line);
                            }

                            ActivateFirstInstance(args);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (IOException)
                {
                    // A broken connection from a later instance is dropped; the listener goes on.
                }
            }
        }

        private static void SignalFirstInstance(string pipeName, IEnumerable<string> args)
        {
            try
            {
                using (var client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out))
                {
                    client.Connect(5000);
                    using (var writer = new StreamWriter(client))
                    {
                        foreach (var arg in args)
                        {
                            writer.WriteLine(arg);
                        }
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is TimeoutException)
            {
                // The first instance is not listening; this instance still exits.
            }
        }

        private static void ActivateFirstInstance(IList<string> args)
        {
            var application = Application.Current;
            if (application == null)
            {
                return;
            }

            application.Dispatcher.BeginInvoke(new Action(() =>
            {
                ((TApplication)application).SignalExternalCommandLineArgs(args);
            }));
        }
    }
}
