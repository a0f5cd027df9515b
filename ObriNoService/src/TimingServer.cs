/*
 * Runs a SuperSocket WebSocket server that pushes changes from the timing system to connected
 * clients. Start builds a resolution context from the service locator, resolves the timing
 * components, and subscribes to many messenger message types; each subscription maps its message
 * type to a fixed command name that Broadcast sends with a JSON body. Every outgoing frame is the
 * command name, an optional hyphen and per-session token, a space, and then the JSON. OnStopped
 * tears things down in a fixed order: resolved components, Timer fields found by reflection,
 * subscriptions, the timing engine, and last the resolution context. JSON reading and writing for
 * the base server also goes through one Utf8Serializer wrapped in instrumentation.
 */
using ObriNo.Core;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure;
using ObriNo.Core.Infrastructure.Serialization.Utf8Json;
using ObriNoService.Contracts.Notification;
using ObriNoService.Contracts.Notification.Import;
using ObriNoService.Integrations.IncidentManagement;
using ObriNoService.Integrations.Import;
using Castle.Windsor;
using RaceManagement.Core.Infrastructure;
using RaceManagement.Core.Messages;
using RaceManagement.Timing.Engine;
using RaceManagement.Timing.Engine.Messages;
using RaceManagement.Timing.Engine.Notification;
using Newtonsoft.Json;
using SuperSocket.SocketBase;
using SuperSocket.SocketBase.Protocol;
using SuperSocket.WebSocket;
using SuperSocket.WebSocket.Protocol;
using SuperSocket.WebSocket.SubProtocol;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reflection;
using ObriNoService.Contracts.Notification.Incidents;
using ObriNoService.Contracts.Notification.Maintenance;
using EventDeleted = ObriNoService.Contracts.Notification.EventDeleted;

namespace ObriNoService
{
    /// <summary>
    /// Subclasses WebSocketServer so it can hook start, stop, handshake, session and command events
    /// and replace JSON handling; components are resolved in Start rather than in the constructors,
    /// so most fields are null until Start runs.
    /// </summary>
    public class TimingServer : WebSocketServer
    {
        #region Fields

        /// <summary>
        /// Assigned by the constructors that take it; Start uses it to create the resolution
        /// context.
        /// </summary>
        private readonly IServiceLocator _serviceLocator;
        /// <summary>
        /// Holds the messenger subscriptions and the incident management client; OnStopped disposes
        /// each entry and then clears the list.
        /// </summary>
        private readonly List<IDisposable> _subscriptions = new List<IDisposable>();

        /// <summary>
        /// Receives a back-reference to this server in Start, before any other component is
        /// resolved.
        /// </summary>
        private ITimingEngineSubscriptions _timingEngineSubscriptions;
        /// <summary>
        /// Created in Start and disposed last in OnStopped, because earlier stop steps still
        /// resolve the timing engine from it.
        /// </summary>
        private IResolutionContext _resolutionContext;
        /// <summary>
        /// Created once per instance by each constructor and shared by JsonSerialize,
        /// JsonDeserialize, Send and Broadcast.
        /// </summary>
        private readonly Utf8Serializer _serializer;

        private IGridProcessor _gridProcessor;
        private KartAssignmentHandler _kartAssignmentHandler;
        private IChampTableProcessor _champTableProcessor;
        private IImportClientListener _importClientListener;
        /// <summary>
        /// Source of the message streams that Start subscribes to and forwards as broadcasts.
        /// </summary>
        private IMessenger _messenger;
        /// <summary>
        /// Wraps every send, broadcast, JSON call and session event; it is only assigned in Start,
        /// so those members depend on Start having run first.
        /// </summary>
        private IInstrumentation _instrumentation;
        private INotificationService _notificationService;
        private MasterComputerMonitor _masterComputerMonitor;
        /// <summary>
        /// Command names listed here are logged at Debug level in LogBroadcast, and every other
        /// name is logged at Info; the set is static, so all server instances share it.
        /// </summary>
        private static readonly HashSet<string> _debugNotifications = new HashSet<string>()
        {
            "N_LOOPSTSCHG",
            "N_FSTCTRCV",
            "N_PASADD",
            "N_DSPSTCHG",
            "N_LPSCHG",
            "N_RESULT",
            "N_SESWEACHG",
            "N_REMDUR",
            "N_SESTIME"
        };

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Passes its sub-protocols to the base server and creates the serializer; this is the only
        /// constructor that does not store a service locator.
        /// </summary>
        public TimingServer(IEnumerable<ISubProtocol<WebSocketSession>> subProtocols)
            : base(subProtocols)
        {
            // The serializer is readonly, so each constructor has to create it.
            _serializer = CreateSerializer();
        }

        /// <summary>
        /// Stores the service locator and registers a single sub-protocol with the base server.
        /// </summary>
        public TimingServer(IServiceLocator serviceLocator, ISubProtocol<WebSocketSession> subProtocol)
            : base(subProtocol)
        {
            _serviceLocator = serviceLocator;
            _serializer = CreateSerializer();
        }

        /// <summary>
        /// Starts the base server with an empty sub-protocol list, so command handling relies on
        /// whatever the base server does when no sub-protocol is supplied.
        /// </summary>
        public TimingServer(IServiceLocator serviceLocator)
            : base(new List<ISubProtocol<WebSocketSession>>(0))
        {
            _serviceLocator = serviceLocator;
            _serializer = CreateSerializer();
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Central factory for the serializer, so all three constructors build the same kind.
        /// </summary>
        private Utf8Serializer CreateSerializer()
        {
            return new Utf8Serializer();
        }

        /// <summary>
        /// Resolves and wires up all components, subscribes to messenger and notification streams,
        /// and only then calls base.Start, so no client can connect before the broadcast handlers
        /// are in place; the result of base.Start is returned unchanged.
        /// </summary>
        public override bool Start()
        {
            // Every component below comes from this one context, and OnStopped disposes the
            // context last.
            _resolutionContext = _serviceLocator.CreateResolutionContext();
            // Resolved first because Broadcast, Send and the JSON overrides all wrap their work in
            // _instrumentation, and the subscriptions below can call Broadcast.
            _instrumentation = _resolutionContext.Resolve<IInstrumentation>();
            _timingEngineSubscriptions = _resolutionContext.Resolve<ITimingEngineSubscriptions>();
            // Gives the timing engine subscriptions a reference to this server before it starts
            // accepting sessions.
            _timingEngineSubscriptions.SetTimingServer(this);

            _gridProcessor = _resolutionContext.Resolve<IGridProcessor>();
            _champTableProcessor = _resolutionContext.Resolve<IChampTableProcessor>();
            _kartAssignmentHandler = _resolutionContext.Resolve<KartAssignmentHandler>();

            // instantiate incident management client!
            _subscriptions.Add((IDisposable)_resolutionContext.Resolve<IIncidentManagementClient>());

            // The import listener is resolved and initialized here, and OnStopped disposes it.
            _importClientListener = _resolutionContext.Resolve<IImportClientListener>();
            _importClientListener.Initialize();

            // Each Register call below returns an observable for one message type, and its
            // Subscribe result is kept in _subscriptions so that OnStopped can dispose it.
            _messenger = _resolutionContext.Resolve<IMessenger>();

            // Most handlers forward the message unchanged under a fixed command name; the kart
            // assignment and transponder map handlers first copy selected fields into a contract
            // type.
            _subscriptions.AddRange(new[]
            {
                _messenger.Register<CompetitorAdded>().Subscribe(msg =>
                {
                    Broadcast("N_ADDCOMP", msg);
                }),
                _messenger.Register<CompetitorUpdated>().Subscribe(msg =>
                {
                    Broadcast("N_UPDCOMP", msg);
                }),
                _messenger.Register<CompetitorDeleted>().Subscribe(msg =>
                {
                    Broadcast("N_DLTCOMP", msg);
                }),
                _messenger.Register<CompetitorMerged>().Subscribe(msg =>
                {
                    Broadcast("N_COMPMRGD", msg);
                }),
                _messenger.Register<KartAssignmentMessage>().Subscribe(msg =>
                {
                    // Copies the engine message into the KartAssigned contract, projecting each
                    // assigned kart into a KartSummaryInfo in the same order; for example, two
                    // assigned karts become a two-element array.
                    Broadcast("N_ASGNKART", new KartAssigned()
                    {
                        SessionId = msg.SessionId,
                        EventCompetitorId = msg.EventCompetitorId,
                        RaceCompetitorId = msg.RaceCompetitorId,
                        AssignedKarts = msg.AssignedKarts.Select(k =>
                            new Contracts.Dto.KartSummaryInfo()
                            {
                                KartId = k.KartId,
                                Number = k.Number,
                                Name = k.Name,
                                NumberFgColour = k.NumberFgColour,
                                NumberBgColour = k.NumberBgColour,
                                TransponderNumber = k.TransponderNumber
                            }).ToArray(),
                        PersistentAssignment = msg.PersistentAssignment
                    });
                }),
                _messenger.Register<EventAdded>().Subscribe(msg =>
                {
                    Broadcast("N_ADDEVT", msg);
                }),
                _messenger.Register<EventUpdated>().Subscribe(msg =>
                {
                    Broadcast("N_UPDEVT", msg);
                }),
                _messenger.Register<EventDeleted>().Subscribe(msg =>
                {
                    Broadcast("N_DELEVT", msg);
                }),
                _messenger.Register<SessionAdded>().Subscribe(msg =>
                {
                    Broadcast("N_ADDSES", msg);
                }),
                _messenger.Register<SessionUpdated>().Subscribe(msg =>
                {
                    Broadcast("N_UPDSES", msg);
                }),
                _messenger.Register<SessionDeleted>().Subscribe(msg =>
                {
                    Broadcast("N_SESDEL", msg);
                }),
                _messenger.Register<SessionPrinted>().Subscribe(msg =>
                {
                    Broadcast("N_UPDSESPRTD", msg);
                }),
                _messenger.Register<ChampionshipChanged>().Subscribe(msg =>
                {
                    Broadcast("N_CHAMPCHGD", msg);
                }),
                _messenger.Register<CompetitorGroupsChanged>().Subscribe(msg =>
                {
                    Broadcast("N_COMPGRPSCHG", msg);
                }),
                _messenger.Register<EventSessionsUpdated>().Subscribe(msg =>
                {
                    Broadcast("N_UPDEVTSES", msg);
                }),
                _messenger.Register<MergeAdded>().Subscribe(msg =>
                {
                    Broadcast("N_ADDMERG", msg);
                }),
                _messenger.Register<MergeUpdated>().Subscribe(msg =>
                {
                    Broadcast("N_UPDMERG", msg);
                }),
                _messenger.Register<MergeDeleted>().Subscribe(msg =>
                {
                    Broadcast("N_MERGEDEL", msg);
                }),
                _messenger.Register<SessionGridChanged>().Subscribe(msg =>
                {
                    Broadcast("N_SESGRDCHG", msg);
                }),
                _messenger.Register<KartAdded>().Subscribe(msg =>
                {
                    Broadcast("N_KARTADD", msg);
                }),
                _messenger.Register<KartUpdated>().Subscribe(msg =>
                {
                    Broadcast("N_UPDKART", msg);
                }),
                _messenger.Register<TrackUpdated>().Subscribe(msg =>
                {
                    Broadcast("N_UPDTRK", msg);
                }),
                _messenger.Register<TrackAdded>().Subscribe(msg =>
                {
                    Broadcast("N_ADDTRK", msg);
                }),
                _messenger.Register<TrackRecordAdded>().Subscribe(msg =>
                {
                    Broadcast("N_ADDTRKRCD", msg);
                }),
                _messenger.Register<TrackRecordUpdated>().Subscribe(msg =>
                {
                    Broadcast("N_UPDTRKRCD", msg);
                }),
                _messenger.Register<TrackRecordDeleted>().Subscribe(msg =>
                {
                    Broadcast("N_DELTRKRCD", msg);
                }),
                _messenger.Register<PromoterAdded>().Subscribe(msg =>
                {
                    Broadcast("N_ADDPRMTR", msg);
                }),
                _messenger.Register<PromoterUpdated>().Subscribe(msg =>
                {
                    Broadcast("N_UODPRMTR", msg);
                }),
                _messenger.Register<RaceClassAdded>().Subscribe(msg =>
                {
                    Broadcast("N_ADDRACLS", msg);
                }),
                _messenger.Register<RaceClassUpdated>().Subscribe(msg =>
                {
                    Broadcast("N_UPDCLS", msg);
                }),
                _messenger.Register<PrinterAdded>().Subscribe(msg =>
                {
                    Broadcast("N_ADDPRT", msg);
                }),
                _messenger.Register<PrinterUpdated>().Subscribe(msg =>
                {
                    Broadcast("N_UPDDPRT", msg);
                }),
                _messenger.Register<PrinterDeleted>().Subscribe(msg =>
                {
                    Broadcast("N_PRTSDEL", msg);
                }),
                _messenger.Register<PointSchemeAdded>().Subscribe(msg =>
                {
                    Broadcast("N_ADDPTSCHM", msg);
                }),
                _messenger.Register<PointSchemeUpdated>().Subscribe(msg =>
                {
                    Broadcast("N_UPDPTSCHM", msg);
                }),
                _messenger.Register<ArriveAndDriveRegReceived>().Subscribe(msg =>
                {
                    Broadcast("N_ADREGRCVD", msg);
                }),
                _messenger.Register<ConfirmedResultChanged>().Subscribe(msg =>
                {
                    Broadcast("N_UPDSESCNFRES", msg);
                }),
                _messenger.Register<MergeResultChanged>().Subscribe(msg =>
                {
                    Broadcast("N_UPDMERGRES", msg);
                }),
                _messenger.Register<PassingsUpdated>().Subscribe(msg =>
                {
                    Broadcast("N_PASUPD", msg);
                }),
                _messenger.Register<TyresRegistered>().Subscribe(msg =>
                {
                    Broadcast("N_TYREREG", msg);
                }),
                _messenger.Register<KartComponentChanged>().Subscribe(msg =>
                {
                    Broadcast("N_KARTCMPCHG", msg);
                }),
                _messenger.Register<KartItemServiced>().Subscribe(msg =>
                {
                    Broadcast("N_KARTITMSRVC", msg);
                }),
                _messenger.Register<KartSafetyChecked>().Subscribe(msg =>
                {
                    Broadcast("N_KARTSFTYCHK", msg);
                }),
                _messenger.Register<CircuitSafetyChecksComplete>().Subscribe(msg =>
                {
                    Broadcast("N_CIRCHKCMPLT", msg);
                }),
                _messenger.Register<TransponderUpdated>().Subscribe(msg =>
                {
                    Broadcast("N_UPDTXP", msg);
                }),
                _messenger.Register<TransponderMapChanged>().Subscribe(msg =>
                {
                    // Only the kart number and transponder id are carried over into
                    // TransponderMapUpdated.
                    Broadcast("N_TXMAPUPD", new TransponderMapUpdated()
                    {
                        KartNumber = msg.KartNumber,
                        TransponderId = msg.TransponderId
                    });
                }),
                _messenger.Register<ChampionshipUpdated>().Subscribe(msg =>
                {
                    Broadcast("N_UPDCHAMP", msg);
                }),
                _messenger.Register<ChampionshipAdded>().Subscribe(msg =>
                {
                    Broadcast("N_ADDCHAMP", msg);
                }),
                _messenger.Register<CompetitorAddedToHeats>().Subscribe(msg =>
                {
                    Broadcast("N_ECADTOHTS", msg);
                }),
                _messenger.Register<SessionWeatherChanged>().Subscribe(msg =>
                {
                    // N_SESWEACHG is in the debug set, so this broadcast is logged at Debug rather
                    // than Info.
                    Broadcast("N_SESWEACHG", msg);
                }),
                _messenger.Register<EventCompetitorsUpdated>().Subscribe(msg =>
                {
                    Broadcast("N_UPDEVTCOMPS", msg);
                }),
                _messenger.Register<PenaltySchemeAdded>().Subscribe(msg =>
                {
                    Broadcast("N_ADDPENSCHM", msg);
                }),
                _messenger.Register<PenaltySchemeUpdated>().Subscribe(msg =>
                {
                    Broadcast("N_UPDPENSCHM", msg);
                }),
                _messenger.Register<ReportImageAdded>().Subscribe(msg =>
                {
                    Broadcast("N_ADDRPTIMG", msg);
                }),
                _messenger.Register<LeaderboardUpdated>().Subscribe(msg =>
                {
                    Broadcast("N_UPDLDBRD", msg);
                }),
                _messenger.Register<LapsChanged>().Subscribe(msg =>
                {
                    // N_LPSCHG is also in the debug set and is logged at Debug.
                    Broadcast("N_LPSCHG", msg);
                }),
                _messenger.Register<TxMappedKartAssigned>().Subscribe(msg =>
                {
                    Broadcast("N_ASGNTXMPKART", msg);
                }),
                _messenger.Register<EflagSettingsChanged>().Subscribe(msg =>
                {
                    Broadcast("N_EFLGSETCHG", msg);
                }),
                _messenger.Register<TimingSettingChanged>().Subscribe(msg =>
                {
                    Broadcast("N_TMGSETCHG", msg);
                }),
                _messenger.Register<EventNumbercolourOverridesChanged>().Subscribe(msg =>
                {
                    Broadcast("N_EVTCOLOVRDCHG", msg);
                }),
                _messenger.Register<TeamDriversChanged>().Subscribe(msg =>
                {
                    Broadcast("N_TMDRVCHG", msg);
                }),
                _messenger.Register<BreakAdded>().Subscribe(msg =>
                {
                    Broadcast("N_ADDBRK", msg);
                }),
                _messenger.Register<BreakUpdated>().Subscribe(msg =>
                {
                    Broadcast("N_UPDBRK", msg);
                }),
                _messenger.Register<BreakDeleted>().Subscribe(msg =>
                {
                    Broadcast("N_DELBRK", msg);
                }),
                _messenger.Register<DatabaseRestored>().Subscribe(msg =>
                {
                    Broadcast("N_DBRESTD", msg);
                }),
                _messenger.Register<ExternalEventsChanged>().Subscribe(msg =>
                {
                    Broadcast("N_EXTEVTCHG", msg);
                }),
                _messenger.Register<TvPlayListAdded>().Subscribe(msg =>
                {
                    Broadcast("N_ADDTVPLYLST", msg);
                }),
                _messenger.Register<TvPlayListUpdated>().Subscribe(msg =>
                {
                    Broadcast("N_UPDDTVPLYLST", msg);
                }),
                _messenger.Register<TvConfigurationAdded>().Subscribe(msg =>
                {
                    Broadcast("N_ADDTVCFG", msg);
                }),
                _messenger.Register<TvConfigurationUpdated>().Subscribe(msg =>
                {
                    Broadcast("N_UPDTVCFG", msg);
                }),
                _messenger.Register<TvConfigurationDeleted>().Subscribe(msg =>
                {
                    Broadcast("N_DELTVCFG", msg);
                }),
                _messenger.Register<MechanicAdded>().Subscribe(msg =>
                {
                    Broadcast("N_ADDMECH", msg);
                }),
                _messenger.Register<MechanicUpdated>().Subscribe(msg =>
                {
                    Broadcast("N_UPDMECH", msg);
                }),
                _messenger.Register<ServiceItemAdded>().Subscribe(msg =>
                {
                    Broadcast("N_ADDSREVITM", msg);
                }),
                _messenger.Register<ServiceItemUpdated>().Subscribe(msg =>
                {
                    Broadcast("N_UPDSREVITM", msg);
                }),
                _messenger.Register<KartComponentAdded>().Subscribe(msg =>
                {
                    Broadcast("N_ADDKTCOMP", msg);
                }),
                _messenger.Register<KartComponentUpdated>().Subscribe(msg =>
                {
                    Broadcast("N_UPDKTCOMP", msg);
                }),
                _messenger.Register<ImportDefaultsUpdated>().Subscribe(msg =>
                {
                    Broadcast("N_IMPDFTCHG", msg);
                }),
                _messenger.Register<EventTemplateAdded>().Subscribe(msg =>
                {
                    Broadcast("N_ADDEVTTMPLT", msg);
                }),
                _messenger.Register<EventTemplateUpdated>().Subscribe(msg =>
                {
                    Broadcast("N_UPDEVTTMPLT", msg);
                }),
                _messenger.Register<EventTemplateDeleted>().Subscribe(msg =>
                {
                    Broadcast("N_DELEVTTMPLT", msg);
                }),
                _messenger.Register<IncidentDecisionsChanged>().Subscribe(msg=>
                {
                    Broadcast("N_INCDTDSCCHG", msg);
                }),
                _messenger.Register<IncidentManagementConnected>().Subscribe(msg =>
                {
                    Broadcast("N_INCDTMGMTCNT", msg);
                }),
                _messenger.Register<IncidentManagementDisconnected>().Subscribe(msg =>
                {
                    Broadcast("N_INCDTMGMTDSCNT", msg);
                }),
                _messenger.Register<ResultUploadStatus>().Subscribe(msg =>
                {
                    // Last entry in the array, so the full set of subscriptions is added to
                    // _subscriptions in a single AddRange call.
                    Broadcast("N_UPLDSTSCHG", msg);
                })
            });

            // The two notification service subscriptions below are not added to _subscriptions.
            _notificationService = _resolutionContext.Resolve<INotificationService>();
            _notificationService.NotificationsChanged.Subscribe(x =>
            {
                // Sends an empty DriverNotificationsChanged body whatever value the stream emits,
                // so clients learn only that the notifications changed.
                Broadcast("N_NOTCNG", new DriverNotificationsChanged());
            });

            _notificationService.CurrentStatus.Subscribe(x =>
            {
                // Item1 of the status tuple becomes NotificationType; Number1 and Number2 take the
                // first element of Item2 and Item3, and the null-conditional operator leaves each
                // one null when its inner tuple is null.
                Broadcast("N_CURNOTCNG", new CurrentNotificationChanged()
                {
                    NotificationType = x.Item1,
                    Number1 = x.Item2?.Item1,
                    Number2 = x.Item3?.Item1
                });
            });

            // Resolved and stored after the subscriptions are in place; nothing else in this class
            // reads it.
            _masterComputerMonitor = _resolutionContext.Resolve<MasterComputerMonitor>();

            // Returns whatever base.Start reports.
            return base.Start();
        }

        /// <summary>
        /// Each component cast to IDisposable has to implement that interface, because a direct
        /// cast on a non-null object that does not would throw; these first disposals are not
        /// inside a try block, so an exception from them skips every later step, including
        /// base.OnStopped.
        /// </summary>
        protected override void OnStopped()
        {
            ((IDisposable)_timingEngineSubscriptions).SafeDispose();
            // Setting the field to null after disposal means later code sees no stale component.
            _timingEngineSubscriptions = null;
            ((IDisposable)_gridProcessor).SafeDispose();
            _gridProcessor = null;
            ((IDisposable)_kartAssignmentHandler).SafeDispose();
            _kartAssignmentHandler = null;
            ((IDisposable)_champTableProcessor).SafeDispose();
            _champTableProcessor = null;
            ((IDisposable)_importClientListener).SafeDispose();
            _importClientListener = null;

            try
            {
                // Disposes every non-public instance field, on this type or any base type, whose
                // declared type is exactly System.Threading.Timer; any reflection or disposal
                // exception is swallowed so that the stop sequence carries on.
                foreach (var v in FindFields(GetType())
                    .Where(f => f.FieldType == typeof(System.Threading.Timer)))
                {
                    (v.GetValue(this) as System.Threading.Timer).SafeDispose();
                }
            }
            catch (Exception)
            {
            }

            try
            {
                // Disposes each stored subscription and the incident management client, then
                // clears the list; an exception here is logged and the remaining steps still run.
                _subscriptions.ForEach(d => d.SafeDispose());
                _subscriptions.Clear();
            }
            catch (Exception ex)
            {
                Logger.Error("Error unregistering messenger", ex);
            }

            // Resolves the timing engine from the context just to dispose it, which has to happen
            // before the context itself is disposed below.
            try
            {
                ((IDisposable)_resolutionContext.Resolve<ITimingEngine>()).SafeDispose();
            }
            catch (Exception ex)
            {
                Logger.Error("Error disposing timing engine", ex);
            }
            // Disposed last because the timing engine step above still needs the context to
            // resolve from.
            try
            {
                ((IDisposable)_resolutionContext).SafeDispose();
            }
            catch (Exception ex)
            {
                Logger.Error("Error disposing resolution context", ex);
            }
            // Runs after all cleanup, and only if the unguarded disposals at the top did not
            // throw.
            base.OnStopped();
        }

        /// <summary>
        /// Recursion is needed because GetFields on a derived type does not return the private
        /// fields declared on its base types; each level adds its own fields until object, whose
        /// BaseType is null, ends the chain. Non-private inherited fields can appear more than once
        /// in the result.
        /// </summary>
        private static IEnumerable<FieldInfo> FindFields(Type type)
        {
            var all = type.GetFields(BindingFlags.NonPublic | BindingFlags.Instance);
            if (type.BaseType != null)
            {
                return all.Concat(FindFields(type.BaseType));
            }
            else
            {
                return all;
            }
        }

        /// <summary>
        /// Sends one command to one session, framed the same way as Broadcast; unlike Broadcast it
        /// has no try block, so serialization or send exceptions reach the caller.
        /// </summary>
        public void Send(WebSocketSession session, string commandName, object message)
        {
            using (_instrumentation.Instrument("Send", commandName: () => commandName))
            {
                // Serialization runs before the connection check, so a message is still serialized
                // even when the session has already dropped.
                var json = JsonSerialize(message);

                if (session.Connected)
                {
                    string token = session.CurrentToken;
                    // With token "7", command "N_ADDCOMP" and JSON {"Id":1}, the frame is
                    // N_ADDCOMP-7 {"Id":1}; with a null or empty token it is N_ADDCOMP {"Id":1}.
                    string toSend = string.IsNullOrEmpty(token) ? commandName + " " + json : commandName + "-" + token + " " + json;
                    Logger.Debug($"Sending command {commandName} to session {session.SessionID} [{json}]");
                    // Uses the blocking Send, whereas Broadcast uses TrySend.
                    session.Send(toSend);
                }
            }
        }

        /// <summary>
        /// Serializes the message once and frames it per session, because each session can carry
        /// its own token; every exception is logged here and none reaches the messenger subscriber
        /// that made the call.
        /// </summary>
        public void Broadcast(string commandName, object message)
        {
            using (_instrumentation.Instrument("Broadcst", commandName: () => commandName))
            {
                try
                {
                    // A serialization failure is caught below, and then nothing is sent to any
                    // session.
                    var json = JsonSerialize(message);
                    LogBroadcast(commandName, json);

                    // ToList takes a snapshot of the sessions, so connections opening or closing
                    // during the loop do not change the sequence being enumerated.
                    foreach (var s in GetAllSessions().ToList())
                    {
                        // Sessions that are no longer connected are skipped without logging.
                        if (s.Connected)
                        {
                            string token = s.CurrentToken;
                            // Same framing as Send: the command name, a hyphen and the token only
                            // when the token is non-empty, then a space and the JSON.
                            string toSend = string.IsNullOrEmpty(token) ? commandName + " " + json : commandName + "-" + token + " " + json;
                            // TrySend returns false instead of blocking when the session's send
                            // queue is full; that client simply misses this message, and the loop
                            // moves on to the next session.
                            if (!s.TrySend(toSend))
                            {
                                Logger.WarnFormat("Failed to send message {0} to client {1} - send queue is full!", commandName, s.RemoteEndPoint);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception thrown partway through the loop ends it, so sessions later in
                    // the snapshot do not receive the message.
                    Logger.Error($"Failed to broadcast message {commandName}", ex);
                }
            }
        }

        /// <summary>
        /// Picks the log level from _debugNotifications and writes the full JSON body at that
        /// level.
        /// </summary>
        private void LogBroadcast(string commandName, string json)
        {
            if (_debugNotifications.Contains(commandName))
            {
                Logger.Debug($"Broadcasting message {commandName}[{json}]");
            }
            else
            {
                Logger.Info($"Broadcasting message {commandName}[{json}]");
            }
        }

        /// <summary>
        /// Overrides the base server's JSON reading so that all of it uses the shared
        /// Utf8Serializer inside an instrumentation scope.
        /// </summary>
        public override object JsonDeserialize(string json, Type type)
        {
            using (_instrumentation.Instrument("JsonDeserialize"))
            {
                return _serializer.Deserialize(json, type);
            }
        }

        /// <summary>
        /// Overrides the base server's JSON writing in the same way; Send and Broadcast both call
        /// this, so outgoing messages are instrumented twice, once for the call and once for
        /// serialization.
        /// </summary>
        public override string JsonSerialize(object target)
        {
            using (_instrumentation.Instrument("JsonSerialize"))
            {
                return _serializer.Serialize(target);
            }
        }

        /// <summary>
        /// Adds instrumentation around the base connection handling and changes nothing else.
        /// </summary>
        protected override void OnNewSessionConnected(WebSocketSession session)
        {
            using (_instrumentation.Instrument("OnNewSessionConnected"))
            {
                base.OnNewSessionConnected(session);
            }
        }

        /// <summary>
        /// Logs a connection only when the base handshake validation succeeds; the result is
        /// returned unchanged either way.
        /// </summary>
        protected override bool ValidateHandshake(WebSocketSession session, string origin)
        {
            var ret = base.ValidateHandshake(session, origin);
            if (ret)
            {
                object userAgent;
                // The || short-circuits, so the "UserAgent" key is only looked up when
                // "User-Agent" is missing; if neither is present userAgent stays null, and it is
                // logged as empty text.
                _ = session.Items.TryGetValue("User-Agent", out userAgent) || session.Items.TryGetValue("UserAgent", out userAgent);
                // The format arguments are ordered endpoint, user agent, WebSocket version and
                // session id, which is why the session id uses placeholder {3} even though it
                // appears first in the text.
                Logger.InfoFormat("Session: {3} Client [{0}] connected. UA={1}, ver={2}", session.RemoteEndPoint, userAgent, session.SecWebSocketVersion,
                    session.SessionID);
            }

            return ret;
        }

        /// <summary>
        /// Lets the base class finish closing the session before logging the endpoint.
        /// </summary>
        protected override void OnSessionClosed(WebSocketSession session, CloseReason reason)
        {
            using (_instrumentation.Instrument("OnSessionClosed"))
            {
                base.OnSessionClosed(session, reason);
                Logger.InfoFormat("Client [{0}] disconnected.", session.RemoteEndPoint);
            }
        }

        /// <summary>
        /// Catches every exception from command execution and logs it with the session id, endpoint
        /// and request key, so a failing command does not leave this method.
        /// </summary>
        protected override void ExecuteCommand(WebSocketSession session, IWebSocketFragment requestInfo)
        {
            using (_instrumentation.Instrument("ExecuteCommand"))
            {
                try
                {
                    base.ExecuteCommand(session, requestInfo);
                }
                catch (Exception ex)
                {
                    Logger.Error($"Execute command failed session: {session.SessionID}:{session.RemoteEndPoint} key: {requestInfo.Key}", ex);
                }
            }
        }

        #endregion Methods
    }
}
