/*
 * Base class for websocket JSON sub-commands: it logs each call and runs the matching
 * implementation type in the background, then sends the result back on the same session.
 * ExecuteCommand writes an entry log and an exit log around the base call. ExecuteJsonCommand only
 * starts a Task, so the exit log marks dispatch rather than completion. Inside the task the
 * implementation is resolved in its own scope and executed, and its response (or an error
 * response) is stored on args.Result together with the elapsed time and sent. OnCommandExecuted
 * runs only after a successful response has been sent.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ObriNoService.Contracts.Command;
using log4net;
using RaceManagement.Core.Infrastructure;
using SuperSocket.SocketBase;
using SuperSocket.WebSocket;
using SuperSocket.WebSocket.SubProtocol;
using ObriNo.Core.Infrastructure;
using ObriNo.Core.Infrastructure.Logging;
using Newtonsoft.Json;
using System.Diagnostics;
using System.Reflection;
using ILogger = ObriNo.Core.Infrastructure.Logging.ILogger;

namespace ObriNoService.Command
{
    public abstract class CommandBase<TArgs, TResponse, TImpl> : JsonSubCommand<TArgs>
        where TArgs : CommandArgsBase<TResponse>
        where TResponse : class, ICommandResponse, new()
        where TImpl : class, ICommandImpl<TArgs, TResponse>
    {
        public override void ExecuteCommand(WebSocketSession session, SubRequestInfo requestInfo)
        {
            // The UserAgent item may be missing or null, in which case an empty string is logged.
            string agent = session.Items.TryGetValue("UserAgent", out object objAgent) && objAgent != null ? objAgent.ToString() : "";
            string remote = session.RemoteEndPoint.ToString();
            var cmdName = GetType().Name;

            LogInfo(">> Executing {0} [{1}] from {2} {3}", cmdName, requestInfo.Body, remote, agent);

            try
            {
                base.ExecuteCommand(session, requestInfo);
            }
            finally
            {
                LogInfo("<< Executed {0} [{1}] from {2} {3}", cmdName, requestInfo.Body, remote, agent);
            }
        }

        protected override void ExecuteJsonCommand(WebSocketSession session, TArgs args)
        {
            // Work moves to a thread-pool task, so the websocket handler returns before the
            // command finishes and the reply is sent later from the task.
            Task.Run(() =>
            {
                //Use a new scope to ensure that linked sessions etc are not immediately disposed
                //establish session context
                using (var resolutionContext = ServiceLocator.Current.CreateResolutionContext())
                {
                    var logger = resolutionContext.Resolve<ILogger>(new NamedParameter<string>(GetType().FullName));
                    var instrumentation = resolutionContext.Resolve<IInstrumentation>();

                    using (instrumentation.Instrument(GetType(), "ExecuteJsonCommand"))
                    {
                        var stopwatch = Stopwatch.StartNew();
                        //obtain implementation, we want this to be disposed at the end
                        try
                        {
                            // The implementation receives the websocket session as a typed
                            // parameter and is disposed only after the reply is sent and
                            // OnCommandExecuted has run.
                            using (var impl = resolutionContext.Resolve<TImpl>(new TypedParameter<WebSocketSession>(session)))
                            {
                                try
                                {
                                    // IsLocal is true only when the client and server endpoint
                                    // addresses are equal.
                                    impl.IsLocal = IsLocalClient(session);
                                    var response = impl.Execute(args);
                                    
                                    //set the status if not specifically provided
                                    if (!response.Success && string.IsNullOrWhiteSpace(response.Error))
                                    {
                                        response.Success = true;
                                    }

                                    args.Result = response;
                                }
                                catch (Exception ex)
                                {
                                    // An AggregateException is unwrapped to its inner exception,
                                    // when there is one, so that the log and the client see the
                                    // real cause.
                                    var exception = ex is AggregateException aggException ? aggException.InnerException ?? ex : ex;

                                    // A NotLoggedException skips the error log and
                                    // instrumentation, but its message is still returned to the
                                    // client.
                                    if (!(exception is NotLoggedException))
                                    {
                                        logger.ErrorFormat(exception, "Error executing command {0} [{1}]", typeof(TImpl).Name, GetArgValues(args));

                                        instrumentation.LogException(exception.Message);
                                    }

                                    args.Result = new TResponse
                                    {
                                        Success = false,
                                        Error = exception.Message
                                    };
                                }

                                stopwatch.Stop();
                                // The elapsed time covers resolving and executing the
                                // implementation, but not sending the reply.
                                args.Result.ElapsedServerTime = stopwatch.Elapsed;

                                SendJsonMessage(session, args);

                                // A failure in OnCommandExecuted is logged only; the response has
                                // already gone out and is not changed.
                                if (args.Result.Success)
                                {
                                    try
                                    {
                                        impl.OnCommandExecuted(args.Result);
                                    }
                                    catch (Exception ex)
                                    {
                                        logger.Error($"Error running OnExecuted handler {typeof(TImpl).Name}", ex);

                                        instrumentation.LogException(ex.Message);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // This catch handles failures that happen outside the inner try, such
                            // as resolving the implementation or sending the reply; in those cases
                            // the client may get no reply.
                            logger.Error($"Error obtaining instance from container {typeof(TImpl).Name}", ex);

                            instrumentation.LogException(ex.Message);
                        }
                    }
                }
            });
        }

        private string GetArgValues(TArgs args)
        {
            try
            {
                Type type = args.GetType();
                PropertyInfo[] propertyInfos = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);

                // The values are formatted as "Name=value,Name=value" from public instance
                // properties, for the error log only.
                return string.Join(",", propertyInfos.Select(p => $"{p.Name}={p.GetValue(args)}"));
            }
            catch (Exception ex)
            {
                // A reflection failure returns a message instead of throwing, so the error log
                // above still gets written.
                return $"Unable to get args values {ex.Message}";
            }
        }

        private static bool IsLocalClient(IAppSession session)
        {
            // Only IP addresses are compared, so ports are ignored; a missing endpoint counts as
            // not local.
            return session.RemoteEndPoint != null && session.LocalEndPoint != null
                                                  && session.RemoteEndPoint.Address.Equals(session.LocalEndPoint.Address);
        }

        private void LogInfo(string message, params object[] data)
        {
            Log(logger => logger.InfoFormat(message, data));
        }
        /// <summary>
        /// A new resolution scope and a logger named "COMMAND" are used on each call. Any exception
        /// is swallowed, so a logging failure never stops a command.
        /// </summary>
        private void Log(Action<ILogger> log)
        {
            try
            {
                using (var resolutionContext = ServiceLocator.Current.CreateResolutionContext())
                {
                    var logger = resolutionContext.Resolve<ILogger>(new NamedParameter<string>("COMMAND"));
                    log(logger);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
