/*
 * Keeps a SignalR hub fed with live data from a timing service client. When the host starts, a
 * connect loop runs in the background without holding up startup. Each time the connection
 * succeeds, the code subscribes to the client's change streams and sends each new value to every
 * connected hub client under a fixed method name. The subscription list is the shared state: it is
 * replaced on each successful connect and disposed on stop. A false value on the connection-state
 * stream starts the connect loop again, which then subscribes afresh.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ObriNoService.Client;

namespace ObriNo.Web.Private.Core.Hubs
{
    /// <summary>
    /// As an IHostedService, the host calls StartAsync at startup and StopAsync at shutdown.
    /// </summary>
    public class TimingServiceClientHubPublisher : IHostedService
    {
        /// <summary>
        /// IHubContext lets code outside a hub send to that hub's connections; Clients.All targets
        /// every connection at the moment of sending.
        /// </summary>
        private readonly IHubContext<TimingClientHub> _hubContext;
        private readonly ITimingServiceClient _timingServiceClient;
        private readonly ILogger<TimingServiceClientHubPublisher> _logger;

        /// <summary>
        /// Holds the disposables returned by each Subscribe call in OnConnected, so a later
        /// reconnect or shutdown can detach them all.
        /// </summary>
        private List<IDisposable> _subscriptions = new List<IDisposable>();

        public TimingServiceClientHubPublisher(IHubContext<TimingClientHub> hubContext, ITimingServiceClient timingServiceClient, ILogger<TimingServiceClientHubPublisher> logger)
        {
            _hubContext = hubContext;
            _timingServiceClient = timingServiceClient;
            _logger = logger;
        }

        /// <summary>
        /// Returns at once without awaiting TryConnect, so host startup does not wait for the retry
        /// loop, which keeps going for as long as the service stays unreachable.
        /// </summary>
        public Task StartAsync(CancellationToken cancellationToken)
        {
            // The continuation runs only when the connect task faults, and logs its Exception; a
            // run that completes normally schedules nothing.
            this.TryConnect().ContinueWith(x =>
            {
                _logger.LogError(x.Exception, "Error connecting to timing service");
            }, TaskContinuationOptions.OnlyOnFaulted);

            // Task.FromResult(true) serves here only as an already completed Task.
            return Task.FromResult(true);
        }

        /// <summary>
        /// Receives each value from the ConnectionStateChanged subscription. Only false starts a
        /// new TryConnect; true is ignored. The catch drops any exception, because an async void
        /// method has no task to carry it to the caller. A successful reconnect ends in
        /// OnConnected, which disposes and replaces the subscription that invoked this handler.
        /// </summary>
        private async void OnConnectionStateChanged(bool state)
        {
            try {
                if (!state)
                {
                    await this.TryConnect();
                }
            }
            catch(Exception) {}
        }

        /// <summary>
        /// Loops until ConnectToLocal reports true. Each attempt that fails or throws waits 2500 ms. After
        /// three failures, for example, the fourth attempt starts about 7.5 s after the first one
        /// failed, plus the time the attempts themselves took.
        /// </summary>
        public async Task TryConnect()
        {
            // Used only in log messages. It rises by one after each failure, so after two failures
            // the success message reports attempt 3.
            int attempt = 1;

            bool connected = false;
            while (!connected)
            {
                try
                {
                    // A false result is turned into an exception just below, so a refusal and a
                    // thrown error both go through the same retry path in the catch.
                    connected = await this._timingServiceClient.ConnectToLocal();
                    if (!connected)
                    {
                        throw new Exception("The timing service did not accept the connection");
                    }

                    _logger.LogInformation($"Conntected to timing service at attempt {attempt}");
                    // Runs inside the try once connected is true. If it throws, the catch still
                    // logs and waits, but the loop then ends because connected is already set.
                    OnConnected();
                }
                catch (Exception ex)
                {
                    // ex is passed as a message-format argument, not as the logger's exception
                    // parameter.
                    _logger.LogWarning($"Conntection attempt {attempt} failed.", ex);
                    attempt++;
                    // The delay is fixed, with no growth between attempts and no limit on the
                    // number of attempts.
                    await Task.Delay(2500);
                }
            }
        }

        /// <summary>
        /// Detaches the forwarding subscriptions before disposing the client, so no handler fires
        /// against a disposed client. Any exception is dropped so that shutdown continues. An
        /// exception from ClearSubscriptions also skips the client's Dispose.
        /// </summary>
        public Task StopAsync(CancellationToken cancellationToken)
        {
            try
            {
                this.ClearSubscriptions();
                this._timingServiceClient.Dispose();
            }
            catch (Exception){}

            return Task.FromResult(true);
        }

        /// <summary>
        /// Disposes each subscription and then empties the list, so a second call does nothing.
        /// With an empty list, as before the first connection, it also does nothing.
        /// </summary>
        private void ClearSubscriptions()
        {
            foreach (var subscription in this._subscriptions)
            {
                subscription.Dispose();
            }

            this._subscriptions.Clear();
        }

        /// <summary>
        /// Clears first, so a reconnect replaces the old subscriptions instead of adding a second
        /// set that would send every value twice.
        /// </summary>
        private void OnConnected()
        {
            this.ClearSubscriptions();

            // The first entry wires connection-state changes to the reconnect handler. Each of the
            // rest sends the received value x unchanged, as the single argument of SendAsync, to
            // all hub clients under its string method name. Browser code must register handlers
            // under exactly these names to receive the values, and renaming one on either side
            // silently stops that stream reaching the page.
            this._subscriptions.AddRange(new IDisposable[]{

                    this._timingServiceClient.ConnectionStateChanged.Subscribe(OnConnectionStateChanged),

                    this._timingServiceClient.SessionChanged.Subscribe(async x => await this._hubContext.Clients.All.SendAsync("N_SES", x)),
                    this._timingServiceClient.SessionResultChanged.Subscribe(async x => await this._hubContext.Clients.All.SendAsync("N_RESULT", x)),
                    this._timingServiceClient.ConfirmedResultChanged.Subscribe(async x => await this._hubContext.Clients.All.SendAsync("N_UPDSESCNFRES", x)),
                    this._timingServiceClient.SessionStateChanged.Subscribe(async x => await this._hubContext.Clients.All.SendAsync("N_SESSTATE", x)),
                    this._timingServiceClient.RemainingDurationChanged.Subscribe(async x => await this._hubContext.Clients.All.SendAsync("N_REMDUR", x)),
                    this._timingServiceClient.SessionTimeChanged.Subscribe(async x => await this._hubContext.Clients.All.SendAsync("N_SESTIME", x)),
                    this._timingServiceClient.TimingStateChanged.Subscribe(async x => await this._hubContext.Clients.All.SendAsync("N_TSTATE", x)),
                    this._timingServiceClient.DisplayStateChanged.Subscribe(async x => await this._hubContext.Clients.All.SendAsync("N_DSPSTCHG", x)),

                    this._timingServiceClient.DriverNotification.CurrentNotificationChanged.Subscribe(async x => await this._hubContext.Clients.All.SendAsync("N_CURNOTCNG", x)),
                    this._timingServiceClient.DriverNotification.DriverNotificationsChanged.Subscribe(async x => await this._hubContext.Clients.All.SendAsync("N_NOTCNG", x)),

                    this._timingServiceClient.SessionAdded.Subscribe(async x => await this._hubContext.Clients.All.SendAsync("N_ADDSES", x)),
                    this._timingServiceClient.SessionUpdated.Subscribe(async x => await this._hubContext.Clients.All.SendAsync("N_UPDSES", x)),
                    this._timingServiceClient.SessionDeleted.Subscribe(async x => await this._hubContext.Clients.All.SendAsync("N_SESDEL", x)),
                    this._timingServiceClient.EventSessionsUpdated.Subscribe(async x => await this._hubContext.Clients.All.SendAsync("N_UPDEVTSES", x)),
                    this._timingServiceClient.EventCompetitorsUpdated.Subscribe(async x => await this._hubContext.Clients.All.SendAsync("N_UPDEVTCOMPS", x)),
                    this._timingServiceClient.MergeAdded.Subscribe(async x => await this._hubContext.Clients.All.SendAsync("N_ADDMERG", x)),
                    this._timingServiceClient.MergeUpdated.Subscribe(async x => await this._hubContext.Clients.All.SendAsync("N_UPDMERG", x)),
                    this._timingServiceClient.MergeDeleted.Subscribe(async x => await this._hubContext.Clients.All.SendAsync("N_MERGEDEL", x)),
                    this._timingServiceClient.MergeResultChanged.Subscribe(async x => await this._hubContext.Clients.All.SendAsync("N_UPDMERGRES", x)),

                    this._timingServiceClient.SessionGridChanged.Subscribe(async x => await this._hubContext.Clients.All.SendAsync("N_SESGRDCHG", x)),
                    this._timingServiceClient.SessionEventAdded.Subscribe(async x => await this._hubContext.Clients.All.SendAsync("N_SESEVTADD", x)),
                    this._timingServiceClient.SessionEventUpdated.Subscribe(async x => await this._hubContext.Clients.All.SendAsync("N_SESEVTUPD", x)),
                    this._timingServiceClient.SafetyLightsChanged.Subscribe(async x => await this._hubContext.Clients.All.SendAsync("N_SFTLTSCHG", x)),
                    this._timingServiceClient.SafetyLightChanged.Subscribe(async x => await this._hubContext.Clients.All.SendAsync("N_SFTLTCHG", x)),

                    this._timingServiceClient.KartAssigned.Subscribe(async x => await this._hubContext.Clients.All.SendAsync("N_ASGNKART", x)),

                    this._timingServiceClient.EventAdded.Subscribe(async x => await this._hubContext.Clients.All.SendAsync("N_ADDEVT", x)),
                    this._timingServiceClient.EventDeleted.Subscribe(async x => await this._hubContext.Clients.All.SendAsync("N_DELEVT", x)),
                    this._timingServiceClient.ExternalEventsChanged.Subscribe(async x => await this._hubContext.Clients.All.SendAsync("N_EXTEVTCHG", x)),

                    this._timingServiceClient.SessionTimingConfigurationChanged.Subscribe(async x => await this._hubContext.Clients.All.SendAsync("N_SESTIMCFGCHG", x)),

                    this._timingServiceClient.CompetitorAdded.Subscribe(async x => await this._hubContext.Clients.All.SendAsync("N_ADDCOMP", x)),
                    this._timingServiceClient.CompetitorUpdated.Subscribe(async x => await this._hubContext.Clients.All.SendAsync("N_UPDCOMP", x)),
                    this._timingServiceClient.CompetitorDeleted.Subscribe(async x => await this._hubContext.Clients.All.SendAsync("N_DLTCOMP", x)),

                    this._timingServiceClient.KartAdded.Subscribe(async x => await this._hubContext.Clients.All.SendAsync("N_KARTADD", x)),
                    this._timingServiceClient.KartUpdated.Subscribe(async x => await this._hubContext.Clients.All.SendAsync("N_UPDKART", x)),
                    this._timingServiceClient.KartItemServiced.Subscribe(async x => await this._hubContext.Clients.All.SendAsync("N_KARTITMSRVC", x)),
                    this._timingServiceClient.KartComponentChanged.Subscribe(async x => await this._hubContext.Clients.All.SendAsync("N_KARTCMPCHG", x)),

                    this._timingServiceClient.KartSafetyChecked.Subscribe(async x => await this._hubContext.Clients.All.SendAsync("N_KARTSFTYCHK", x)),
                    this._timingServiceClient.KartReportAdded.Subscribe(async x => await this._hubContext.Clients.All.SendAsync("N_ADKTRPT", x)),
                    this._timingServiceClient.CircuitSafetyChecksComplete.Subscribe(async x => await this._hubContext.Clients.All.SendAsync("N_CIRCHKCMPLT", x)),

                    this._timingServiceClient.Maintenance.MechanicAdded.Subscribe(async x => await this._hubContext.Clients.All.SendAsync("N_ADDMECH", x)),
                    this._timingServiceClient.Maintenance.MechanicUpdated.Subscribe(async x => await this._hubContext.Clients.All.SendAsync("N_UPDMECH", x)),

                    this._timingServiceClient.Maintenance.ServiceItemAdded.Subscribe(async x => await this._hubContext.Clients.All.SendAsync("N_ADDSREVITM", x)),
                    this._timingServiceClient.Maintenance.ServiceItemUpdated.Subscribe(async x => await this._hubContext.Clients.All.SendAsync("N_UPDSREVITM", x)),

                    this._timingServiceClient.Maintenance.KartComponentAdded.Subscribe(async x => await this._hubContext.Clients.All.SendAsync("N_ADDKTCOMP", x)),
                    this._timingServiceClient.Maintenance.KartComponentUpdated.Subscribe(async x => await this._hubContext.Clients.All.SendAsync("N_UPDKTCOMP", x)),
                });
        }
    }
}
