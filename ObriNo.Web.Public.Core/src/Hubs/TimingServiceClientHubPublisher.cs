/*
 * A hosted service that relays the timing service client's event streams to every SignalR client
 * of TimingClientHub. StartAsync starts a connect loop without waiting for it, so host startup is
 * not held up. The loop retries every 2.5 seconds until ConnectToLocal returns true. OnConnected
 * then replaces any existing subscriptions with a fresh set, each sending its payload under a
 * fixed hub method name. When ConnectionStateChanged reports false, the loop restarts, and
 * StopAsync releases the subscriptions and disposes the client.
 */
using ObriNoService.Client;
using ObriNoService.Contracts.Notification;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ObriNo.Web.Public.Core.Hubs
{
    public class TimingServiceClientHubPublisher : IHostedService
    {
        private readonly IHubContext<TimingClientHub> _hubContext;
        private readonly ITimingServiceClient _timingServiceClient;
        private readonly ILogger<TimingServiceClientHubPublisher> _logger;

        /// <summary>
        /// Holds the subscriptions made by the latest OnConnected. They are disposed and the list
        /// emptied before each refill and at shutdown.
        /// </summary>
        private List<IDisposable> _subscriptions = new List<IDisposable>();

        public TimingServiceClientHubPublisher(IHubContext<TimingClientHub> hubContext, ITimingServiceClient timingServiceClient, ILogger<TimingServiceClientHubPublisher> logger)
        {
            _hubContext = hubContext;
            _timingServiceClient = timingServiceClient;
            _logger = logger;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // The loop is not awaited. The continuation runs only if its task faults, and only to
            // log the error.
            TryConnect().ContinueWith(x => {
                _logger.LogError(x.Exception, "Error connecting to timing service");
            }, TaskContinuationOptions.OnlyOnFaulted);

            // Returns an already completed task so the host goes on while the loop runs in the
            // background.
            return Task.FromResult(true);

        }

        /// <summary>
        /// Called by the ConnectionStateChanged subscription. Only false starts a new connect loop.
        /// Exceptions are swallowed because one escaping an async void method would be rethrown
        /// with nothing to catch it.
        /// </summary>
        private async void OnConnectionStateChanged(bool state)
        {
            try
            {
                if (!state)
                {
                    await TryConnect();
                }
            }
            catch (Exception)
            {
            }
        }

        public async Task TryConnect()
        {
            // attempt is used only in log messages. There is no limit on attempts and no
            // cancellation.
            int attempt = 1;
            bool connected = false;
            while (!connected)
            {
                try
                {
                    // A refused connection counts as a failed attempt: subscribing while
                    // disconnected would replay false into OnConnectionStateChanged and start a
                    // second loop.
                    connected = await _timingServiceClient.ConnectToLocal();
                    if (!connected)
                    {
                        // Throwing sends a refusal through the same catch as a fault, so it is
                        // logged, counted and followed by the delay.
                        throw new Exception("The timing service did not accept the connection");
                    }

                    _logger.LogInformation($"Conntected to timing service at attempt {attempt}");

                    OnConnected();
                }
                catch (Exception e)
                {
                    _logger.LogWarning($"Conntection attempt {attempt} failed.", e);
                    attempt++;

                    // A fixed pause before the next attempt.
                    await Task.Delay(2500);
                }

            }
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            try
            {
                // Subscriptions are released before the client is disposed. Any exception from
                // either is swallowed so shutdown still completes.
                ClearSubscriptions();

                _timingServiceClient.Dispose();
            }
            catch (Exception)
            {
            }

            return Task.FromResult(true);
        }

        private void ClearSubscriptions()
        {
            foreach (var s in _subscriptions)
            {
                s.Dispose();
            }
            _subscriptions.Clear();
        }

        private void OnConnected()
        {
            // Clearing first means a reconnect replaces the forwarding instead of adding a second
            // copy of every handler.
            ClearSubscriptions();

            _subscriptions.AddRange(new[]
            {
                _timingServiceClient.ConnectionStateChanged.Subscribe(OnConnectionStateChanged),

                _timingServiceClient.SessionChanged.Subscribe(async x =>
                {
                    // Each handler sends to Clients.All with no filtering. The string is the
                    // method name that browser clients register for, so renaming it breaks their
                    // handlers.
                    await _hubContext.Clients.All.SendAsync("N_SES", x);
                }),
                _timingServiceClient.SessionAdded.Subscribe(async x =>
                {
                    await _hubContext.Clients.All.SendAsync("N_ADDSES", x);
                }),

                _timingServiceClient.EventAdded.Subscribe(async x =>
                {
                    await _hubContext.Clients.All.SendAsync("N_ADDEVT", x);
                }),

                _timingServiceClient.EventDeleted.Subscribe(async x =>
                {
                    await _hubContext.Clients.All.SendAsync("N_DELEVT", x);
                }),

                _timingServiceClient.SessionResultChanged.Subscribe(async x =>
                {
                    await _hubContext.Clients.All.SendAsync("N_RESULT", x);
                }),

                _timingServiceClient.ConfirmedResultChanged.Subscribe(async x =>
                {
                    await _hubContext.Clients.All.SendAsync("N_UPDSESCNFRES", x);
                }),

                _timingServiceClient.CompetitorUpdated.Subscribe(async x =>
                {
                    await _hubContext.Clients.All.SendAsync("N_UPDCOMP", x);
                }),

                _timingServiceClient.CompetitorDeleted.Subscribe(async x =>
                {
                    await _hubContext.Clients.All.SendAsync("N_DLTCOMP", x);
                }),

                _timingServiceClient.SessionStateChanged.Subscribe(async x =>
                {
                    await _hubContext.Clients.All.SendAsync("N_SESSTATE", x);
                }),

                _timingServiceClient.SessionTimeChanged.Subscribe(async x =>
                {
                    await _hubContext.Clients.All.SendAsync("N_SESTIME", x);
                }),

                _timingServiceClient.TimingStateChanged.Subscribe(async x =>
                {
                    await _hubContext.Clients.All.SendAsync("N_TSTATE", x);
                }),

                _timingServiceClient.RemainingDurationChanged.Subscribe(async x =>
                {
                    await _hubContext.Clients.All.SendAsync("N_REMDUR", x);
                }),

                _timingServiceClient.SessionAdded.Subscribe(async x =>
                {
                    await _hubContext.Clients.All.SendAsync("N_ADDSES", x);
                }),

                _timingServiceClient.SessionUpdated.Subscribe(async x =>
                {
                    await _hubContext.Clients.All.SendAsync("N_UPDSES", x);
                }),

                _timingServiceClient.SessionDeleted.Subscribe(async x =>
                {
                    await _hubContext.Clients.All.SendAsync("N_SESDEL", x);
                }),

                _timingServiceClient.EventSessionsUpdated.Subscribe(async x =>
                {
                    await _hubContext.Clients.All.SendAsync("N_UPDEVTSES", x);
                }),

                _timingServiceClient.MergeAdded.Subscribe(async x =>
                {
                    await _hubContext.Clients.All.SendAsync("N_ADDMERG", x);
                }),

                _timingServiceClient.MergeUpdated.Subscribe(async x =>
                {
                    await _hubContext.Clients.All.SendAsync("N_UPDMERG", x);
                }),

                _timingServiceClient.MergeDeleted.Subscribe(async x =>
                {
                    await _hubContext.Clients.All.SendAsync("N_MERGEDEL", x);
                }),

                _timingServiceClient.MergeResultChanged.Subscribe(async x =>
                {
                    await _hubContext.Clients.All.SendAsync("N_UPDMERGRES", x);
                }),

                _timingServiceClient.SessionGridChanged.Subscribe(async x =>
                {
                    await _hubContext.Clients.All.SendAsync("N_SESGRDCHG", x);
                }),
                _timingServiceClient.SessionEventAdded.Subscribe(async x =>
                {
                    await _hubContext.Clients.All.SendAsync("N_SESEVTADD", x);
                }),
                 _timingServiceClient.SessionEventUpdated.Subscribe(async x =>
                {
                    await _hubContext.Clients.All.SendAsync("N_SESEVTUPD", x);
                }),
                _timingServiceClient.KartAssigned.Subscribe(async x =>
                {
                    await _hubContext.Clients.All.SendAsync("N_ASGNKART", x);
                }),
                _timingServiceClient.TxMappedKartAssigned.Subscribe(async x =>
                {
                    await _hubContext.Clients.All.SendAsync("N_ASGNTXMPKART", x);
                }),
                _timingServiceClient.DriverNotification.DriverNotificationsChanged.Subscribe(async x =>
                {
                    await _hubContext.Clients.All.SendAsync("N_NOTCNG", x);
                }),

                _timingServiceClient.Tv.TvConfigurationUpdated.Subscribe(async x => {
                    // Tv configuration and playlist changes are relayed the same way, each under
                    // its own method name.
                    await _hubContext.Clients.All.SendAsync("N_UPDTVCFG", x);
                }),
                _timingServiceClient.Tv.TvConfigurationDeleted.Subscribe(async x => {
                    await _hubContext.Clients.All.SendAsync("N_DELTVCFG", x);
                }),
                _timingServiceClient.Tv.TvPlayListUpdated.Subscribe(async x => {
                    await _hubContext.Clients.All.SendAsync("N_UPDDTVPLYLST", x);
                })
            });
        }
    }
}
