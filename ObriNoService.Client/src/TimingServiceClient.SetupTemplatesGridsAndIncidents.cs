/*
 * Groups the timing client's setup, event-template, session-grid, incident and TV image operations
 * into small classes that each hold the owning TimingServiceClient. Every method packs its
 * arguments into a command args object and hands it, with that type's Command value, to the shared
 * client's Query or CachedQuery. It returns the response task without awaiting it or looking at
 * the result. The incident class also exposes notification streams obtained from
 * RegisterObservable by key. No class keeps state beyond the client reference, so any ordering or
 * connection requirement is whatever the shared client enforces.
 */
using System;
using System.Threading.Tasks;
using ObriNo.Core.Enums;
using ObriNoService.Contracts.Command.Incidents;
using ObriNoService.Contracts.Command.SessionGrids;
using ObriNoService.Contracts.Command.Setup;
using ObriNoService.Contracts.Command.Templates;
using ObriNoService.Contracts.Command.Tv;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Dto.Template;
using ObriNoService.Contracts.Notification.Incidents;


namespace ObriNoService.Client
{
    public partial class TimingServiceClient : ITimingServiceClient, IDisposable
    {
        public partial class TvImpl : ITv
        {
            /// <summary>
            /// Sends the file name and the whole image byte array in a single AddImageArgs command
            /// through the owning client's Query, with the same trailing argument 20 used by the
            /// other commands in this file.
            /// </summary>
            public Task<AddImageArgs.Response> AddImage(string fileName, byte[] data)
            {
                return _tsc.Query<AddImageArgs, AddImageArgs.Response>(AddImageArgs.Command, new AddImageArgs { FileName = fileName, ImageData = data }, 20);
            }
        }

        /// <summary>
        /// Exposes the initial-settings command over the client it is built with; the internal
        /// constructor means instances are only created inside this assembly.
        /// </summary>
        public class SetupImpl : ISetup
        {
            private readonly TimingServiceClient _tsc;
            internal SetupImpl(TimingServiceClient tsc)
            {
                _tsc = tsc;
            }

            /// <summary>
            /// The Jalnotia and Ams parameter groups line up field for field, so a swapped argument
            /// compiles without error and silently sends the wrong value; keep the order in step
            /// with the property list below.
            /// </summary>
            public Task<ApplyInitialSettingsArgs.Response> ApplyInitialSettings(bool useForCompetition, bool useForRental, string jalnotiaName, string jalnotiaLiveTimingSite, string jalnotiaResultsSite, short jalnotiaResultSiteId, string jalnotiaResultsToken, string jalnotiaSite, string jalnotiaToken, string amsName, string amsLiveTimingSite, string amsResultsSite, short amsResultSiteId, string amsResultsToken, string amsToken, bool useTxMap, KartAssignmentType kartAssignmentType)
            {
                // Each parameter maps one to one onto an args property, and the competition and
                // rental flags, the TxMap flag and the kart assignment mode travel in the same
                // request, so all settings go in a single round trip.
                return _tsc.Query<ApplyInitialSettingsArgs, ApplyInitialSettingsArgs.Response>(ApplyInitialSettingsArgs.Command, new ApplyInitialSettingsArgs
                {
                    UseForCompetition = useForCompetition, 
                    UseForRental = useForRental, 
                    JalnotiaName = jalnotiaName, 
                    JalnotiaLiveTimingSite = jalnotiaLiveTimingSite, 
                    JalnotiaResultsSite = jalnotiaResultsSite, 
                    JalnotiaResultSiteId = jalnotiaResultSiteId, 
                    JalnotiaResultsToken = jalnotiaResultsToken, 
                    JalnotiaSite = jalnotiaSite, 
                    JalnotiaToken = jalnotiaToken, 
                    AmsName = amsName, 
                    AmsLiveTimingSite = amsLiveTimingSite, 
                    AmsResultsSite = amsResultsSite, 
                    AmsResultSiteId = amsResultSiteId, 
                    AmsResultsToken = amsResultsToken, 
                    AmsToken = amsToken, 
                    UseTxMap = useTxMap,
                    KartAssignmentType = kartAssignmentType
                }, 20);
            }
        }

        /// <summary>
        /// Event template commands for listing, fetching one, saving, copying and deleting by id,
        /// all forwarded to the shared client.
        /// </summary>
        public class TemplatesImpl : ITemplates
        {
            private readonly TimingServiceClient _tsc;
            internal TemplatesImpl(TimingServiceClient tsc)
            {
                _tsc = tsc;
            }

            /// <summary>
            /// Unlike the other calls here, this goes through CachedQuery rather than Query, takes
            /// no trailing 20 argument and passes forceRefresh through; the request itself carries
            /// no parameters.
            /// </summary>
            public Task<GetEventTemplatesArgs.Response> GetEventTemplates(bool forceRefresh)
            {
                return _tsc.CachedQuery<GetEventTemplatesArgs, GetEventTemplatesArgs.Response>(GetEventTemplatesArgs.Command, new GetEventTemplatesArgs(), forceRefresh);
            }

            public Task<GetEventTemplateArgs.Response> GetEventTemplate(int templateId)
            {
                return _tsc.Query<GetEventTemplateArgs, GetEventTemplateArgs.Response>(GetEventTemplateArgs.Command, new GetEventTemplateArgs { TemplateId = templateId }, 20);
            }

            /// <summary>
            /// Id, name, type, sequence, group name and template body are all sent together in one
            /// SaveEventTemplateArgs; the method checks none of them and passes null or zero values
            /// straight through.
            /// </summary>
            public Task<SaveEventTemplateArgs.Response> SaveEventTemplate(int templateId, string templateName, EventType eventType, int sequence, string groupName, EventTemplateArgs template)
            {
                return _tsc.Query<SaveEventTemplateArgs, SaveEventTemplateArgs.Response>(SaveEventTemplateArgs.Command, new SaveEventTemplateArgs { TemplateId = templateId, TemplateName = templateName, EventType = eventType, Sequence = sequence, GroupName = groupName, Template = template }, 20);
            }

            /// <summary>
            /// Only the source template id is sent; the method adds nothing else to the request.
            /// </summary>
            public Task<CopyEventTemplateArgs.Response> CopyEventTemplate(int copyFromTemplateId)
            {
                return _tsc.Query<CopyEventTemplateArgs, CopyEventTemplateArgs.Response>(CopyEventTemplateArgs.Command, new CopyEventTemplateArgs { CopyFromTemplateId = copyFromTemplateId }, 20);
            }

            public Task<DeleteEventTemplateArgs.Response> DeleteEventTemplate(int templateId)
            {
                return _tsc.Query<DeleteEventTemplateArgs, DeleteEventTemplateArgs.Response>(DeleteEventTemplateArgs.Command, new DeleteEventTemplateArgs { TemplateId = templateId }, 20);
            }
        }

        /// <summary>
        /// Each grid command sends the session id together with the caller's whole
        /// SessionCompetitorInfo array in one request; the array is passed as given, with no null
        /// or empty check.
        /// </summary>
        public class SessionGridsImpl : ISessionGrids
        {
            private readonly TimingServiceClient _tsc;
            internal SessionGridsImpl(TimingServiceClient tsc)
            {
                _tsc = tsc;
            }


            public Task<ApplyGridChangeArgs.Response> ApplyGridChange(int sessionId, SessionCompetitorInfo[] sessionCompetitors)
            {
                return _tsc.Query<ApplyGridChangeArgs, ApplyGridChangeArgs.Response>(ApplyGridChangeArgs.Command, new ApplyGridChangeArgs { SessionId = sessionId, SessionCompetitors = sessionCompetitors}, 20);
            }

            /// <summary>
            /// RandomizeGrid, ReverseGrid and SetGridInChampOrder share one request shape and
            /// differ only in the args type and command sent; splitGridByClass is forwarded
            /// unchanged.
            /// </summary>
            public Task<RandomizeSessionGridArgs.Response> RandomizeGrid(int sessionId, SessionCompetitorInfo[] sessionCompetitors, bool splitGridByClass)
            {
                return _tsc.Query<RandomizeSessionGridArgs, RandomizeSessionGridArgs.Response>(RandomizeSessionGridArgs.Command, new RandomizeSessionGridArgs { SessionId = sessionId, SessionCompetitors = sessionCompetitors, SplitGridByClass = splitGridByClass}, 20);
            }

            public Task<ReverseSessionGridArgs.Response> ReverseGrid(int sessionId, SessionCompetitorInfo[] sessionCompetitors, bool splitGridByClass)
            {
                return _tsc.Query<ReverseSessionGridArgs, ReverseSessionGridArgs.Response>(ReverseSessionGridArgs.Command, new ReverseSessionGridArgs { SessionId = sessionId, SessionCompetitors = sessionCompetitors, SplitGridByClass = splitGridByClass }, 20);
            }

            public Task<SetGridInChampOrderArgs.Response> SetGridInChampOrder(int sessionId, SessionCompetitorInfo[] sessionCompetitors, bool splitGridByClass)
            {
                return _tsc.Query<SetGridInChampOrderArgs, SetGridInChampOrderArgs.Response>(SetGridInChampOrderArgs.Command, new SetGridInChampOrderArgs { SessionId = sessionId, SessionCompetitors = sessionCompetitors, SplitGridByClass = splitGridByClass }, 20);
            }
        }

        /// <summary>
        /// Incident queries by event or by session, penalty submission, and three notification
        /// streams, all routed through the shared client.
        /// </summary>
        public class IncidentsImpl : IIncidents
        {
            private readonly TimingServiceClient _tsc;
            internal IncidentsImpl(TimingServiceClient tsc)
            {
                _tsc = tsc;
            }

            public Task<FindUnappliedIncidentsArgs.Response> FindUnappliedIncidents(int eventId)
            {
                return _tsc.Query<FindUnappliedIncidentsArgs, FindUnappliedIncidentsArgs.Response>(FindUnappliedIncidentsArgs.Command, new FindUnappliedIncidentsArgs { EventId = eventId }, 20);
            }

            public Task<FindUnappliedIncidentsForSessionArgs.Response> FindUnappliedIncidentsForSession(int sessionId)
            {
                return _tsc.Query<FindUnappliedIncidentsForSessionArgs, FindUnappliedIncidentsForSessionArgs.Response>(FindUnappliedIncidentsForSessionArgs.Command, new FindUnappliedIncidentsForSessionArgs {SessionId = sessionId}, 20);
            }

            /// <summary>
            /// Each read of these expression-bodied properties calls RegisterObservable again with
            /// the fixed notification key for its event type; nothing is cached in this class.
            /// </summary>
            public IObservable<IncidentDecisionsChanged> IncidentDecisionsChanged => _tsc.RegisterObservable<IncidentDecisionsChanged>("N_INCDTDSCCHG");
            public IObservable<IncidentManagementConnected> IncidentManagementConnected => _tsc.RegisterObservable<IncidentManagementConnected>("N_INCDTMGMTCNT");
            public IObservable<IncidentManagementDisconnected> IncidentManagementDisconnected => _tsc.RegisterObservable<IncidentManagementDisconnected>("N_INCDTMGMTDSCNT");
            
            /// <summary>
            /// Sends all penalties for one session in a single request; the array is forwarded
            /// without any check for null or duplicates.
            /// </summary>
            public Task<AddIncidentPenaltiesArgs.Response> AddIncidentPenalties(int sessionId, IncidentPenalty[] penalties)
            {
                return _tsc.Query<AddIncidentPenaltiesArgs, AddIncidentPenaltiesArgs.Response>(AddIncidentPenaltiesArgs.Command, new AddIncidentPenaltiesArgs { SessionId = sessionId, Penalties = penalties}, 20);
            }
        }
    }
}
