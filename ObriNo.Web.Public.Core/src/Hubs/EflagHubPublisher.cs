/*
 * Hosted service that turns newline-delimited JSON commands arriving over TCP into SignalR "eflag"
 * broadcasts to every EflagHub client. StartAsync runs the listener loop in the background; the
 * loop serves one client at a time, reading a line, parsing it into an EflagCommand and
 * dispatching it through the command table built in the constructor. Each command gets a JSON
 * reply on the same stream. StopAsync fires a shared subject, and every live subscription to it
 * stops the listener, closes the current client and stream, and ends the read loop.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reactive;
using System.Reactive.Subjects;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ObriNo.Web.Public.Core.Hubs
{
    public class EflagHubPublisher : IHostedService
    {
        /// <summary>
        /// Shape of one JSON command line. Newtonsoft matches property names case-insensitively by
        /// default, and absent fields stay null or false. Fg and Bg pairs go with Text1 and Text2,
        /// Flash is used by the global statuses, and Colour only by RUNNING_TIME.
        /// </summary>
        private class EflagCommand
        {
            public string Cmd { get; set; }
            public string Text1 { get; set; }
            public string Text2 { get; set; }
            public string Fg1 { get; set; }
            public string Bg1 { get; set; }
            public string Fg2 { get; set; }
            public string Bg2 { get; set; }
            public bool Flash { get; set; }
            public string Colour { get; set; }
        }

        /// <summary>
        /// Shutdown signal shared by the listener, client, stream and read-loop subscriptions.
        /// OnNext reaches only the subscriptions that are live at that moment, because each one is
        /// disposed when its using scope ends.
        /// </summary>
        private Subject<Unit> _shutdownTrigger = new();

        /// <summary>
        /// Reported back in PING replies.
        /// </summary>
        private const string _version = "1.14";

        /// <summary>
        /// Maps a command name to its broadcast handler. It is built once in the constructor and
        /// only read afterwards; lookups are case-sensitive.
        /// </summary>
        private readonly Dictionary<string, Func<EflagCommand, Task>> _commandActions;

        private readonly IHubContext<EflagHub> _hubContext;
        private readonly ILogger<EflagHubPublisher> _logger;

        /// <summary>
        /// From the EflagListener settings; every interface, port 6854 when unset.
        /// </summary>
        private readonly IPEndPoint _listenEndPoint;

        public EflagHubPublisher(IHubContext<EflagHub> hubContext, ILogger<EflagHubPublisher> logger, IConfiguration configuration)
        {
            _hubContext = hubContext;
            _logger = logger;
            // IPAddress.Parse throws on an unparsable address setting, so a bad value stops the
            // service from being constructed.
            _listenEndPoint = new IPEndPoint(IPAddress.Parse(configuration["EflagListener:Address"] ?? IPAddress.Any.ToString()), configuration.GetValue("EflagListener:Port", 6854));

            _commandActions = BuildCommandActions();
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // The listener runs fire-and-forget so host startup is not blocked; its errors are
            // logged inside StartListener, not surfaced here.
            var _ = Task.Run(async () => await StartListener(cancellationToken));
#pragma warning disable CA2012 // Use ValueTasks correctly
            return Task.FromResult(true);
#pragma warning restore CA2012 // Use ValueTasks correctly
        }

        /// <summary>
        /// Only signals the subject; the token passed here is not used, and the listener loop
        /// watches the token given to StartAsync.
        /// </summary>
        public Task StopAsync(CancellationToken cancellationToken)
        {
            _shutdownTrigger.OnNext(Unit.Default);
#pragma warning disable CA2012 // Use ValueTasks correctly
            return Task.FromResult(true);
#pragma warning restore CA2012 // Use ValueTasks correctly
        }

        /// <summary>
        /// The outer loop recreates the listener after any failure, such as a bind error or a
        /// stopped listener, for as long as ct is not cancelled.
        /// </summary>
        private async Task StartListener(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    _logger.LogInformation($"Starting Tcp Listener on {_listenEndPoint}");
                    var listener = new TcpListener(_listenEndPoint);
                    listener.Start();
                    _logger.LogInformation("Tcp Listener started");
                    // Stopping the listener makes the pending AcceptTcpClientAsync throw; the
                    // outer catch logs it.
                    using (_shutdownTrigger.Subscribe(x => listener.Stop()))
                    {
                        while (!ct.IsCancellationRequested)
                        {
                            _logger.LogInformation("Waiting for connection");
                            // Only one client is served at a time: the next accept happens only
                            // after this client's read loop ends.
                            var client = await listener.AcceptTcpClientAsync();
                            try
                            {
                                _logger.LogInformation($"Connection received from {client.Client.RemoteEndPoint}");

                                // Closing can race with the disposal in the finally blocks, so any
                                // exception from it is swallowed.
                                void closeClient()
                                {
                                    try
                                    {
                                        client.Close();
                                        _logger.LogInformation("Client closed");
                                    }
                                    catch (Exception) { }
                                }

                                // Closing the client on cancellation or shutdown is what breaks a
                                // pending ReadLineAsync, since the loop condition is only checked
                                // between lines.
                                using var clientReg = ct.Register(() => closeClient());
                                using var eflagStopReg = _shutdownTrigger.Subscribe(x => closeClient());

                                var stream = client.GetStream();

                                try
                                {
                                    void closeStream()
                                    {
                                        try
                                        {
                                            stream.Close();
                                            _logger.LogInformation("Stream closed");
                                        }
                                        catch (Exception) { }
                                    }

                                    using var streamReg = ct.Register(() => closeStream());
                                    using var streamShutdownReg = _shutdownTrigger.Subscribe(x => closeStream());

                                    using (var reader = new System.IO.StreamReader(stream))
                                    {
                                        var shutdown = false;
                                        // Lets the loop stop after the current command without
                                        // waiting for cancellation.
                                        using var shutdownReg = _shutdownTrigger.Subscribe(x => shutdown = true);
                                        while (!ct.IsCancellationRequested && !shutdown)
                                        {
                                            _logger.LogInformation("Waiting for command");
                                            // Returns null once the peer closes the connection;
                                            // that null reaches ProcessCommand, its failure is
                                            // logged by the catch below, and the client is
                                            // disposed.
                                            var line = await reader.ReadLineAsync();
                                            _logger.LogInformation("Received command " + line);

                                            // Commands are processed in arrival order; the next
                                            // line is not read until this reply has been written.
                                            await ProcessCommand(line, stream);
                                        }
                                    }
                                }
                                finally
                                {
                                    // The reader has already closed the stream on leaving its
                                    // using block, so disposing it again has no further effect.
                                    stream?.Dispose();
                                }
                            }
                            catch (Exception ex)
                            {
                                _logger.LogError(ex, "EflagHubPublisher encountered an error");
                            }
                            finally
                            {
                                client?.Dispose();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "EflagHubPublisher encountered an error");
                }
            }
        }

        /// <summary>
        /// PING is answered directly without touching the hub. A known command is broadcast first
        /// and then acknowledged; an unknown one gets an ERROR reply. Replies are UTF-8 JSON with
        /// no line terminator. For example, {"Cmd":"YELLOW_FLAG","Flash":true} broadcasts
        /// {Cmd:"YELLOW_FLAG",Flash:true} and replies {"Cmd":"YELLOW_FLAG","Status":"OK"}.
        /// </summary>
        private async Task ProcessCommand(string line, NetworkStream stream)
        {
            // A line that is not valid JSON throws here, which ends this client's connection
            // through the caller's catch.
            var msg = JsonConvert.DeserializeObject<EflagCommand>(line);

            if (msg.Cmd == "PING")
            {
                var os = Environment.OSVersion;
                var response = new
                {
                    Cmd = msg.Cmd,
                    Version = _version,
                    OS = os.Platform.ToString(),
                    OSVer = os.VersionString,
                    Driver = "html"
                };
                await stream.WriteAsync(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(response)));
            }
            else if (_commandActions.TryGetValue(msg.Cmd, out var action))
            {
                // If the broadcast throws, no OK reply is written and the exception propagates to
                // the client loop.
                await action(msg);
                var response = new { Cmd = msg.Cmd, Status = "OK" };
                await stream.WriteAsync(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(response)));
            }
            else
            {
                var response = new { Cmd = msg.Cmd, Status = "ERROR", Message = "unknown command" };
                await stream.WriteAsync(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(response)));
            }
        }
        
        /// <summary>
        /// Sends the fixed CLEAR_NOTIFICATION name whatever the incoming command was, with no other
        /// fields.
        /// </summary>
        private Task ClearNotification()
        {
            return _hubContext.Clients.All.SendAsync("eflag", new { Cmd = "CLEAR_NOTIFICATION" });
        }

        /// <summary>
        /// Forwards only the command name and the Flash flag; any text or colour fields are
        /// dropped.
        /// </summary>
        private Task ShowNotification(EflagCommand command)
        {
            return _hubContext.Clients.All.SendAsync("eflag", new { command.Cmd, Flash = command.Flash });
        }

        /// <summary>
        /// Forwards both text lines with their foreground and background colours; the anonymous
        /// type takes its property names from the command members.
        /// </summary>
        private Task ShowDriverNotification(EflagCommand command)
        {
            return _hubContext.Clients.All.SendAsync("eflag", new { command.Cmd, command.Text1, command.Text2, command.Bg1, command.Fg1, command.Bg2, command.Fg2 });
        }

        /// <summary>
        /// Always sends "MESSAGE" as the name and forwards only Text1.
        /// </summary>
        private Task ShowText(EflagCommand command)
        {
            return _hubContext.Clients.All.SendAsync("eflag", new { Cmd = "MESSAGE", command.Text1 });
        }

        /// <summary>
        /// Forwards the running-time text in Text1 and its Colour.
        /// </summary>
        private Task ShowRunningTime(EflagCommand command)
        {
            return _hubContext.Clients.All.SendAsync("eflag", new { command.Cmd, command.Text1, command.Colour });
        }

        /// <summary>
        /// The groups decide which fields reach the browser: global statuses carry Flash, driver
        /// statuses carry the text and colour pairs, and the text commands carry their own subsets.
        /// CLEAR is wrapped in a lambda because ClearNotification takes no argument.
        /// </summary>
        private Dictionary<string, Func<EflagCommand, Task>> BuildCommandActions()
        {
            return new Dictionary<string, Func<EflagCommand, Task>>
            {
                // global statuses
                ["CLEAR"] = msg => ClearNotification(),
                ["START_LIGHTS"] = ShowNotification,
                ["RED_LIGHTS"] = ShowNotification,
                ["FORMATION_LIGHTS"] = ShowNotification,
                ["RED_FLAG"] = ShowNotification,
                ["GREEN_FLAG"] = ShowNotification,
                ["YELLOW_FLAG"] = ShowNotification,
                ["BLUE_FLAG"] = ShowNotification,
                ["FALSE_START"] = ShowNotification,
                ["SLIPPERY_FLAG"] = ShowNotification,
                ["BATTENBURG_FLAG"] = ShowNotification,
                ["FINAL_LAP"] = ShowNotification,
                ["CHEQUERED_FLAG"] = ShowNotification,
                ["POLD_DRIVER_SLOW"] = ShowNotification,
                ["SLOW_DOWN"] = ShowNotification,
                ["STAY_IN_FORMATION"] = ShowNotification,
                ["ENGINES_OFF"] = ShowNotification,
                ["START_ENGINES"] = ShowNotification,
                ["CIK_MOVE_OVER"] = ShowNotification,
                ["FUEL_OPEN"] = ShowNotification,
                ["FUEL_CLOSED"] = ShowNotification,
                ["NAT_FLAG"] = ShowNotification,

                // driver statuses
                ["WARN_CONTACT"] = ShowDriverNotification,
                ["WARN_CONE"] = ShowDriverNotification,
                ["WARN_KERB"] = ShowDriverNotification,
                ["WARN_TRKLIM"] = ShowDriverNotification,
                ["WARNING"] = ShowDriverNotification,
                ["BLACK_FLAG"] = ShowDriverNotification,
                ["PENALTY"] = ShowDriverNotification,
                ["CONE_PENALTY"] = ShowDriverNotification,
                ["MECHANICAL"] = ShowDriverNotification,
                ["KNOB"] = ShowDriverNotification,
                ["VISOR"] = ShowDriverNotification,
                ["UNDER_INVESTIGATION"] = ShowDriverNotification,
                ["DRIVE_THROUGH"] = ShowDriverNotification,
                ["BLOCKING"] = ShowDriverNotification,
                ["CALM_DOWN"] = ShowDriverNotification,
                ["NO_ACTION"] = ShowDriverNotification,
                ["PEDALS"] = ShowDriverNotification,
                ["WEAVING"] = ShowDriverNotification,
                ["ABC"] = ShowDriverNotification,
                ["COME_IN"] = ShowDriverNotification,
                ["SERVICE"] = ShowDriverNotification,
                ["WARN_FLAGS"] = ShowDriverNotification,
                ["NO_BUMPING"] = ShowDriverNotification,
                ["WARN_OTY"] = ShowDriverNotification,

                // text messages
                ["MESSAGE"] = ShowText,
                ["RUNNING_TIME"] = ShowRunningTime,
            };
        }
    }
}
