/*
 * Turns typed method calls for printed reports and driver notifications into command requests sent
 * through the TimingServiceClient instance each wrapper is given. Every report and notification
 * method builds an argument object for one command and passes it, with that command's name, to the
 * client's Query method. It returns Query's task without awaiting it, so results and failures
 * surface through that task. The report methods take printer choices as (printer name, copy count)
 * pairs and reshape them into PrintOption arrays before sending. The notification wrapper also
 * exposes change streams that it obtains from the client's RegisterObservable by key.
 */
using ObriNo.Core.Enums;
using ObriNoService.Contracts;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Command.DriverNotification;
using ObriNoService.Contracts.Command.Reports;

using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Reactive.Subjects;
using System.Threading.Tasks;

namespace ObriNoService.Client
{
    public partial class TimingServiceClient
        : ITimingServiceClient, IDisposable
    {
        public partial class ReportsImpl : IReports
        {
            /// <summary>
            /// The request names no event, session or kart, only the output and printer choices.
            /// ToArray reads copies once, here, before Query is called, so later changes to a lazy
            /// sequence do not reach the request. An empty sequence gives an empty PrinterOptions
            /// array. A null one makes Select throw ArgumentNullException directly from this call,
            /// because the method is not async, instead of through the returned task.
            /// </summary>
            public Task<PrintHireTranspondersArgs.Response> PrintHireTransponders(ReportOutput output, IEnumerable<Tuple<string, int>> copies)
            {
                // The command name comes from the argument type's own Command member, so the name
                // and the argument object sent always belong to the same contract type.
                return _tsc.Query<PrintHireTranspondersArgs, PrintHireTranspondersArgs.Response>(
                    PrintHireTranspondersArgs.Command,
                    new PrintHireTranspondersArgs
                    {
                        Output = output,
                        PrinterOptions = copies.Select(x => new PrintOption
                        {
                            PrinterName = x.Item1,
                            NumberOfCopies = x.Item2,
                        }).ToArray(),
                    });
            }

            /// <summary>
            /// Example: eventId 12 with copies [("Front desk", 2), ("Office", 1)] sends EventId 12
            /// and two PrintOption entries in that order, Front desk with 2 copies and Office with
            /// 1. Order and duplicates in copies are kept as given. Nothing here merges repeated
            /// printer names or checks that the counts are positive.
            /// </summary>
            public Task<PrintLeaderboardArgs.Response> PrintLeaderboard(int eventId, ReportOutput output, IEnumerable<Tuple<string, int>> copies)
            {
                return _tsc.Query<PrintLeaderboardArgs, PrintLeaderboardArgs.Response>(
                    PrintLeaderboardArgs.Command,
                    new PrintLeaderboardArgs
                    {
                        EventId = eventId,
                        Output = output,
                        PrinterOptions = copies.Select(x => new PrintOption
                        {
                            PrinterName = x.Item1,
                            NumberOfCopies = x.Item2,
                        }).ToArray(),
                    });
            }

            /// <summary>
            /// trackIds is placed on the request as given, with no check here for null or an empty
            /// array.
            /// </summary>
            public Task<PrintTrackRecordsArgs.Response> PrintTrackRecords(int[] trackIds, ReportOutput output, IEnumerable<Tuple<string, int>> copies)
            {
                return _tsc.Query<PrintTrackRecordsArgs, PrintTrackRecordsArgs.Response>(
                    PrintTrackRecordsArgs.Command,
                    new PrintTrackRecordsArgs
                    {
                        TrackIds = trackIds,
                        Output = output,
                        PrinterOptions = copies.Select(x => new PrintOption
                        {
                            PrinterName = x.Item1,
                            NumberOfCopies = x.Item2,
                        }).ToArray(),
                    });
            }

            /// <summary>
            /// Same request shape as PrintLeaderboard. Only the argument type differs, and with it
            /// the command name sent.
            /// </summary>
            public Task<PrintEventScheduleArgs.Response> PrintEventSchedule(int eventId, ReportOutput output, IEnumerable<Tuple<string, int>> copies)
            {
                return _tsc.Query<PrintEventScheduleArgs, PrintEventScheduleArgs.Response>(
                    PrintEventScheduleArgs.Command,
                    new PrintEventScheduleArgs
                    {
                        EventId = eventId,
                        Output = output,
                        PrinterOptions = copies.Select(x => new PrintOption
                        {
                            PrinterName = x.Item1,
                            NumberOfCopies = x.Item2,
                        }).ToArray(),
                    });
            }

            /// <summary>
            /// The only report in this class that carries a GridReportFormat. It is copied into
            /// Format unchanged, alongside the session id.
            /// </summary>
            public Task<PrintRestartOrderArgs.Response> PrintRestartOrder(int sessionId, GridReportFormat format,
                ReportOutput output, IEnumerable<Tuple<string, int>> copies)
            {
                return _tsc.Query<PrintRestartOrderArgs, PrintRestartOrderArgs.Response>(
                    PrintRestartOrderArgs.Command,
                    new PrintRestartOrderArgs
                    {
                        SessionId = sessionId,
                        Format = format,
                        Output = output,
                        PrinterOptions = copies.Select(x => new PrintOption
                        {
                            PrinterName = x.Item1,
                            NumberOfCopies = x.Item2,
                        }).ToArray(),
                    });
            }

            /// <summary>
            /// The report's scope is set by this flag alone. No id is sent, only ShowArchived with
            /// the output and printer options.
            /// </summary>
            public Task<PrintKartListArgs.Response> PrintKartList(bool showArchived, ReportOutput output, IEnumerable<Tuple<string, int>> copies)
            {
                return _tsc.Query<PrintKartListArgs, PrintKartListArgs.Response>(
                    PrintKartListArgs.Command,
                    new PrintKartListArgs
                    {
                        ShowArchived = showArchived,
                        Output = output,
                        PrinterOptions = copies.Select(x => new PrintOption
                        {
                            PrinterName = x.Item1,
                            NumberOfCopies = x.Item2,
                        }).ToArray(),
                    });
            }

            /// <summary>
            /// Takes several session ids in one array rather than a single id. The array goes out
            /// unchanged and is not checked here.
            /// </summary>
            public Task<PrintSessionPitStopsArgs.Response> PrintSessionPitStops(int[] sessionIds, ReportOutput output, IEnumerable<Tuple<string, int>> copies)
            {
                return _tsc.Query<PrintSessionPitStopsArgs, PrintSessionPitStopsArgs.Response>(
                    PrintSessionPitStopsArgs.Command,
                    new PrintSessionPitStopsArgs
                    {
                        SessionIds = sessionIds,
                        Output = output,
                        PrinterOptions = copies.Select(x => new PrintOption
                        {
                            PrinterName = x.Item1,
                            NumberOfCopies = x.Item2,
                        }).ToArray(),
                    });
            }

            /// <summary>
            /// Both bounds are nullable and are sent unchanged, so either or both may be left open.
            /// Nothing here checks that fromDate comes before toDate.
            /// </summary>
            public Task<PrintCircuitSafetyChecksArgs.Response> PrintCircuitSafetyChecks(DateTime? fromDate, DateTime? toDate, ReportOutput output, IEnumerable<Tuple<string, int>> copies)
            {
                return _tsc.Query<PrintCircuitSafetyChecksArgs, PrintCircuitSafetyChecksArgs.Response>(
                    PrintCircuitSafetyChecksArgs.Command,
                    new PrintCircuitSafetyChecksArgs
                    {
                        FromDate = fromDate,
                        ToDate = toDate,
                        Output = output,
                        PrinterOptions = copies.Select(x => new PrintOption
                        {
                            PrinterName = x.Item1,
                            NumberOfCopies = x.Item2,
                        }).ToArray(),
                    });
            }

            /// <summary>
            /// Scoped to a single kart by kartId, with the usual output and printer-option
            /// conversion.
            /// </summary>
            public Task<PrintKartDetailReportArgs.Response> PrintKartDetailReport(int kartId, ReportOutput output, IEnumerable<Tuple<string, int>> copies)
            {
                return _tsc.Query<PrintKartDetailReportArgs, PrintKartDetailReportArgs.Response>(
                    PrintKartDetailReportArgs.Command,
                    new PrintKartDetailReportArgs
                    {
                        KartId = kartId,
                        Output = output,
                        PrinterOptions = copies.Select(x => new PrintOption
                        {
                            PrinterName = x.Item1,
                            NumberOfCopies = x.Item2,
                        }).ToArray(),
                    });
            }

            /// <summary>
            /// The method name adds "Report", but the contract type is PrintFormationAnalysisArgs.
            /// The pairs parameter is named printerOptions here, yet it has the same (name, copies)
            /// meaning and conversion as copies elsewhere.
            /// </summary>
            public Task<PrintFormationAnalysisArgs.Response> PrintFormationAnalysisReport(int[] sessionIds,
                ReportOutput output, IEnumerable<Tuple<string, int>> printerOptions)
            {
                return _tsc.Query<PrintFormationAnalysisArgs, PrintFormationAnalysisArgs.Response>(
                    PrintFormationAnalysisArgs.Command,
                    new PrintFormationAnalysisArgs
                    {
                        SessionIds = sessionIds,
                        Output = output,
                        PrinterOptions = printerOptions.Select(x => new PrintOption
                        {
                            PrinterName = x.Item1,
                            NumberOfCopies = x.Item2,
                        }).ToArray(),
                    });
            }

            /// <summary>
            /// Same event-scoped shape as PrintLeaderboard and PrintEventSchedule, sent with
            /// PrintEventPenaltiesArgs' command name.
            /// </summary>
            public Task<PrintEventPenaltiesArgs.Response> PrintEventPenalties(int eventId, ReportOutput output, IEnumerable<Tuple<string, int>> printerOptions)
            {

                return _tsc.Query<PrintEventPenaltiesArgs, PrintEventPenaltiesArgs.Response>(
                    PrintEventPenaltiesArgs.Command,
                    new PrintEventPenaltiesArgs
                    {
                        EventId = eventId,
                        Output = output,
                        PrinterOptions = printerOptions.Select(x => new PrintOption
                        {
                            PrinterName = x.Item1,
                            NumberOfCopies = x.Item2,
                        }).ToArray(),
                    });
            }

            /// <summary>
            /// Like PrintSessionPitStops, this takes an array of session ids and passes it
            /// unchanged.
            /// </summary>
            public Task<PrintSessionBestLaptimesArgs.Response> PrintSessionBestLaptimes(int[] sessionIds, ReportOutput output, IEnumerable<Tuple<string, int>> printerOptions)
            {
                return _tsc.Query<PrintSessionBestLaptimesArgs, PrintSessionBestLaptimesArgs.Response>(
                    PrintSessionBestLaptimesArgs.Command,
                    new PrintSessionBestLaptimesArgs
                    {
                        SessionIds = sessionIds,
                        Output = output,
                        PrinterOptions = printerOptions.Select(x => new PrintOption
                        {
                            PrinterName = x.Item1,
                            NumberOfCopies = x.Item2,
                        }).ToArray(),
                    });
            }
        }

        /// <summary>
        /// Groups driver-notification commands and change streams for one client. The constructor
        /// is internal, so instances are created only from within this assembly.
        /// </summary>
        public class DriverNotificationImpl
            : IDriverNotification
        {
            /// <summary>
            /// Every command and observable in this class goes through this client. It is set once
            /// in the constructor and never replaced.
            /// </summary>
            private readonly TimingServiceClient _tsc;

            /// <summary>
            /// Stores the client without a null check; a null value would fail only when a method
            /// first uses _tsc.
            /// </summary>
            internal DriverNotificationImpl(TimingServiceClient tsc)
            {
                this._tsc = tsc;
            }


            /// <summary>
            /// Sends both raceCompetitorId and competitorNumber as given. Nothing here checks that
            /// they refer to the same competitor, and comment may be null or empty.
            /// </summary>
            public Task<AddDriverNotificationArgs.Response> AddDriverNotification(int sessionId, int raceCompetitorId, string competitorNumber, string comment, DriverNotificationType type)
            {
                return _tsc.Query<AddDriverNotificationArgs, AddDriverNotificationArgs.Response>(
                    AddDriverNotificationArgs.Command,
                    new AddDriverNotificationArgs
                    {
                        DriverNotificationType = type,
                        SessionId = sessionId,
                        RaceCompetitorId = raceCompetitorId,
                        CompetitorNumber = competitorNumber,
                        Comment = comment,
                    });
            }

            /// <summary>
            /// Adds a flag for a session. ClearFlag sends the same two values through a different
            /// contract.
            /// </summary>
            public Task<AddNotificationFlagArgs.Response> AddNotificationFlag(int sessionId, NotificationFlagTypeInfo type)
            {
                return _tsc.Query<AddNotificationFlagArgs, AddNotificationFlagArgs.Response>(
                    AddNotificationFlagArgs.Command,
                    new AddNotificationFlagArgs
                    {
                        FlagType = type,
                        SessionId = sessionId,
                    });
            }

            /// <summary>
            /// notificationId is optional and is sent as null when not given. This is unlike
            /// CancelNotification, which requires an id.
            /// </summary>
            public Task<ClearCurrentNotificationArgs.Response> ClearCurrentNotification(DriverNotificationType type, int? notificationId)
            {
                return _tsc.Query<ClearCurrentNotificationArgs, ClearCurrentNotificationArgs.Response>(
                    ClearCurrentNotificationArgs.Command,
                    new ClearCurrentNotificationArgs
                    {
                        NotificationType = type,
                        NotificationId = notificationId,
                    });
            }

            /// <summary>
            /// Mirrors AddNotificationFlag with the same session id and flag type, but uses
            /// ClearNotificationFlagArgs and its command name.
            /// </summary>
            public Task<ClearNotificationFlagArgs.Response> ClearFlag(int sessionId, NotificationFlagTypeInfo type)
            {
                return _tsc.Query<ClearNotificationFlagArgs, ClearNotificationFlagArgs.Response>(
                    ClearNotificationFlagArgs.Command,
                    new ClearNotificationFlagArgs
                    {
                        SessionId = sessionId,
                        FlagType = type,
                    });
            }

            /// <summary>
            /// Targets one notification by its required id. No session id is sent.
            /// </summary>
            public Task<CancelNotificationArgs.Response> CancelNotification(int notificationId)
            {
                return _tsc.Query<CancelNotificationArgs, CancelNotificationArgs.Response>(
                    CancelNotificationArgs.Command,
                    new CancelNotificationArgs
                    {
                        NotificationId = notificationId,
                    });
            }

            /// <summary>
            /// Passes text unchanged in the request, with no length or null check here.
            /// </summary>
            public Task<ShowTextArgs.Response> ShowText(string text)
            {
                return _tsc.Query<ShowTextArgs, ShowTextArgs.Response>(
                    ShowTextArgs.Command,
                    new ShowTextArgs
                    {
                        Text = text,
                    });
            }

            /// <summary>
            /// The argument object is empty, so the command name alone selects what the request
            /// does.
            /// </summary>
            public Task<RestartFflagArgs.Response> RestartFflag()
            {
                return _tsc.Query<RestartFflagArgs, RestartFflagArgs.Response>(
                    RestartFflagArgs.Command,
                    new RestartFflagArgs { });
            }

            /// <summary>
            /// displaySize is a free-form string sent as given. Its allowed values are not checked
            /// here.
            /// </summary>
            public Task<UpdateEflagArgs.Response> UpdateEflag(string displaySize)
            {
                return _tsc.Query<UpdateEflagArgs, UpdateEflagArgs.Response>(
                    UpdateEflagArgs.Command,
                    new UpdateEflagArgs { DisplaySize = displaySize, });
            }

            /// <summary>
            /// Sends an empty argument object, so the request is defined only by its command name.
            /// Any downloaded data would come back in the response type.
            /// </summary>
            public Task<DownloadEflagLogFilesArgs.Response> DownloadEflagLogFiles()
            {
                return _tsc.Query<DownloadEflagLogFilesArgs, DownloadEflagLogFilesArgs.Response>(
                    DownloadEflagLogFilesArgs.Command,
                    new DownloadEflagLogFilesArgs { });
            }

            /// <summary>
            /// Another parameterless command. Whatever it reports comes back in
            /// CheckEflagVersionArgs.Response.
            /// </summary>
            public Task<CheckEflagVersionArgs.Response> CheckEflagVersion()
            {
                return _tsc.Query<CheckEflagVersionArgs, CheckEflagVersionArgs.Response>(
                    CheckEflagVersionArgs.Command,
                    new CheckEflagVersionArgs { });
            }

            /// <summary>
            /// Reads the notifications for one session, chosen by sessionId.
            /// </summary>
            public Task<GetNotificationsArgs.Response> GetNotifications(int sessionId)
            {
                return _tsc.Query<GetNotificationsArgs, GetNotificationsArgs.Response>(
                    GetNotificationsArgs.Command,
                    new GetNotificationsArgs { SessionId = sessionId, });
            }

            /// <summary>
            /// Parameterless read whose result type is GetDriverNotificationSettingsArgs.Response.
            /// </summary>
            public Task<GetDriverNotificationSettingsArgs.Response> GetSettings()
            {
                return _tsc.Query<GetDriverNotificationSettingsArgs, GetDriverNotificationSettingsArgs.Response>(
                    GetDriverNotificationSettingsArgs.Command,
                    new GetDriverNotificationSettingsArgs { });
            }

            /// <summary>
            /// Each read of these properties calls RegisterObservable again, and nothing here
            /// caches the result. Code that needs a single subscription should keep the returned
            /// observable. The key string is passed as it stands, so changing it changes which
            /// registration is requested.
            /// </summary>
            public IObservable<DriverNotificationsChanged> DriverNotificationsChanged => _tsc.RegisterObservable<DriverNotificationsChanged>("N_NOTCNG");
            /// <summary>
            /// Follows the same pattern as the property above, with its own key. Reading one of the
            /// two properties calls RegisterObservable only for that property's key.
            /// </summary>
            public IObservable<CurrentNotificationChanged> CurrentNotificationChanged => _tsc.RegisterObservable<CurrentNotificationChanged>("N_CURNOTCNG");
        }

        public partial class ImportImpl : IImport
        {
            /// <summary>
            /// The only state this class has here. It is assigned once by the constructor.
            /// </summary>
            private readonly TimingServiceClient _tsc;

            /// <summary>
            /// Unlike DriverNotificationImpl's internal constructor, this one is public. It stores
            /// the client without checking for null.
            /// </summary>
            public ImportImpl(TimingServiceClient tsc)
            {
                _tsc = tsc;
            }
        }
    }
}
