/*
 * Declares the report calls. Each takes a ReportOutput target and a sequence of string and int
 * pairs, and returns its own Response type. The pairs are named printerOptions in some methods and
 * copies in others, but the type is identical, so callers build both the same way. Every call
 * carries a timeout of 300 * 1000 = 300,000 ms, five minutes, ten times the 30 second import
 * calls. Reports are scoped by session id arrays, an event id or other keys such as championship,
 * merge, kart or track ids.
 */
namespace ObriNoService.Client
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    using ObriNo.Core.Enums;
    using ObriNoService.Contracts.Command;
    using ObriNoService.Contracts.Command.Reports;
    using ObriNoService.Contracts.Dto;
    using ObriNoService.Utils;

    public interface IReports
    {
        /// <summary>
        /// classFilter narrows the result by class. splitResultByClass is a nullable bool, so null
        /// is a third value passed distinct from false.
        /// </summary>
        [WebSocketClientMethod(TimeoutMilliseconds = 300 * 1000)]
        Task<PrintResultArgs.Response> PrintResult(int[] sessionIds, ReportOutput output, IEnumerable<Tuple<string, int>> printerOptions, bool includeLaptimes, bool ignoreAdjustments, ClassFilterInfo[] classFilter, bool? splitResultByClass);

        /// <summary>
        /// The two PrintCompetitorResult overloads share a name and a response type. This one
        /// selects competitors by event competitor ids across several sessions, while the next
        /// selects race competitor ids within one session. Both start with an int, and the second
        /// parameter decides the overload: int[] picks this one, a single int picks the next.
        /// </summary>
        [WebSocketClientMethod(TimeoutMilliseconds = 300 * 1000)]
        Task<PrintCompetitorResultArgs.Response> PrintCompetitorResult(int eventId, int[] eventCompetitorIds, int[] sessionIds, bool hideSectorTimes, CompetitorResultSort sortOrder, ReportOutput output, IEnumerable<Tuple<string, int>> printerOptions);

        [WebSocketClientMethod(TimeoutMilliseconds = 300 * 1000)]
        Task<PrintCompetitorResultArgs.Response> PrintCompetitorResult(int eventId, int sessionId, int[] raceCompetitorIds, bool hideSectorTimes, CompetitorResultSort sortOrder, ReportOutput output, IEnumerable<Tuple<string, int>> printerOptions);

        /// <summary>
        /// GridReportFormat is also taken by PrintRestartOrder, so one format choice serves both
        /// grid-style reports.
        /// </summary>
        [WebSocketClientMethod(TimeoutMilliseconds = 300 * 1000)]
        Task<PrintGridArgs.Response> PrintGrid(int[] sessionIds, GridReportFormat format, ReportOutput output, IEnumerable<Tuple<string, int>> printerOptions);

        [WebSocketClientMethod(TimeoutMilliseconds = 300 * 1000)]
        Task<PrintGridCalculationArgs.Response> PrintGridCalculation(int[] sessionIds, ReportOutput output, IEnumerable<Tuple<string, int>> printerOptions);

        [WebSocketClientMethod(TimeoutMilliseconds = 300 * 1000)]
        Task<PrintSessionDriverListArgs.Response> PrintSessionDriverList(int[] sessionIds, ReportOutput output, IEnumerable<Tuple<string, int>> printerOptions);

        /// <summary>
        /// groupId is nullable. The heatGrids array travels together with the separate
        /// printAllHeats and pagePerClass flags.
        /// </summary>
        [WebSocketClientMethod(TimeoutMilliseconds = 300 * 1000)]
        Task<PrintHeatGridsArgs.Response> PrintHeatGrids(int eventId, int? groupId, HeatGridInfo[] heatGrids, ReportOutput output, IEnumerable<Tuple<string, int>> printerOptions, bool printAllHeats, bool pagePerClass);

        [WebSocketClientMethod(TimeoutMilliseconds = 300 * 1000)]
        Task<PrintRaceStartReportArgs.Response> PrintRaceStartReport(int sessionId, ReportOutput output, IEnumerable<Tuple<string, int>> printerOptions);

        [WebSocketClientMethod(TimeoutMilliseconds = 300 * 1000)]
        Task<PrintLapChartArgs.Response> PrintLapChart(int[] sessionIds, ReportOutput output, IEnumerable<Tuple<string, int>> printerOptions);

        [WebSocketClientMethod(TimeoutMilliseconds = 300 * 1000)]
        Task<PrintCompetitorListArgs.Response> PrintCompetitorList(int eventId, int[] classes, bool novicesOnly, bool unmatchedTranspondersOnly, bool membersOnly, bool hireTranspondersOnly, ReportOutput output, IEnumerable<Tuple<string, int>> printerOptions);

        [WebSocketClientMethod(TimeoutMilliseconds = 300 * 1000)]
        Task<PrintCompetitorLaptimesArgs.Response> PrintCompetitorLaptimes(int eventId, int[] eventCompetitorIds, int[] sessionIds, ReportOutput output, IEnumerable<Tuple<string, int>> printerOptions);

        /// <summary>
        /// percentageDiffCutoff is sent even when showPercentageDiff is false; the flag and the
        /// cutoff always travel together.
        /// </summary>
        [WebSocketClientMethod(TimeoutMilliseconds = 300 * 1000)]
        Task<PrintMergeResultArgs.Response> PrintMergeResult(int mergeId, int eventId, ReportOutput output, IEnumerable<Tuple<string, int>> printerOptions,
                                                             bool showPercentageDiff, int percentageDiffCutoff);

        /// <summary>
        /// maxToPrintPerClass is a plain int limit with no range check here.
        /// </summary>
        [WebSocketClientMethod(TimeoutMilliseconds = 300 * 1000)]
        Task<PrintEventBestLaptimesArgs.Response> PrintEventBestLaptimes(int eventId, bool restrictToOfficialSessions, int maxToPrintPerClass, ReportOutput output, IEnumerable<Tuple<string, int>> printerOptions);

        [WebSocketClientMethod(TimeoutMilliseconds = 300 * 1000)]
        Task<PrintChampionshipTableArgs.Response> PrintChampionshipTable(int championshipId, bool compressed, ReportOutput output, IEnumerable<Tuple<string, int>> copies);

        [WebSocketClientMethod(TimeoutMilliseconds = 300 * 1000)]
        Task<PrintNotificationsReportArgs.Response> PrintNotificationsReport(int eventId, int[] sessionIds, ReportOutput output, IEnumerable<Tuple<string, int>> printerOptions);

        /// <summary>
        /// trophyClassMap is an array of TrophyReportClassMap entries sent as given alongside the
        /// bestLapTrophies flag.
        /// </summary>
        [WebSocketClientMethod(TimeoutMilliseconds = 300 * 1000)]
        Task<PrintTrophyReportArgs.Response> PrintTrophyReport(int eventId, bool bestLapTrophies, TrophyReportClassMap[] trophyClassMap,  ReportOutput output, IEnumerable<Tuple<string, int>> printerOptions);

        [WebSocketClientMethod(TimeoutMilliseconds = 300 * 1000)]
        Task<PrintBumperNonComplianceArgs.Response> PrintBumperNonComplianceReport(int[] sessionIds, ReportOutput output, IEnumerable<Tuple<string, int>> copies);

        /// <summary>
        /// Takes no scoping id, only the output target and copies.
        /// </summary>
        [WebSocketClientMethod(TimeoutMilliseconds = 300 * 1000)]
        Task<PrintHireTranspondersArgs.Response> PrintHireTransponders(ReportOutput output, IEnumerable<Tuple<string, int>> copies);

        [WebSocketClientMethod(TimeoutMilliseconds = 300 * 1000)]
        Task<PrintLeaderboardArgs.Response> PrintLeaderboard(int eventId, ReportOutput output, IEnumerable<Tuple<string, int>> copies);

        [WebSocketClientMethod(TimeoutMilliseconds = 300 * 1000)]
        Task<PrintTrackRecordsArgs.Response> PrintTrackRecords(int[] trackIds, ReportOutput output, IEnumerable<Tuple<string, int>> copies);

        [WebSocketClientMethod(TimeoutMilliseconds = 300 * 1000)]
        Task<PrintEventScheduleArgs.Response> PrintEventSchedule(int eventId, ReportOutput output, IEnumerable<Tuple<string, int>> copies);

        [WebSocketClientMethod(TimeoutMilliseconds = 300 * 1000)]
        Task<PrintRestartOrderArgs.Response> PrintRestartOrder(int sessionId, GridReportFormat format, ReportOutput output, IEnumerable<Tuple<string, int>> copies);

        [WebSocketClientMethod(TimeoutMilliseconds = 300 * 1000)]
        Task<PrintKartListArgs.Response> PrintKartList(bool showArchived, ReportOutput output, IEnumerable<Tuple<string, int>> copies);

        [WebSocketClientMethod(TimeoutMilliseconds = 300 * 1000)]
        Task<PrintSessionPitStopsArgs.Response> PrintSessionPitStops(int[] sessionIds, ReportOutput output, IEnumerable<Tuple<string, int>> copies);

        /// <summary>
        /// Both date bounds are nullable DateTime values, so either bound can be passed as null.
        /// </summary>
        [WebSocketClientMethod(TimeoutMilliseconds = 300 * 1000)]
        Task<PrintCircuitSafetyChecksArgs.Response> PrintCircuitSafetyChecks(DateTime? fromDate, DateTime? toDate, ReportOutput output, IEnumerable<Tuple<string, int>> copies);

        /// <summary>
        /// Scoped to a single kart id rather than an array.
        /// </summary>
        [WebSocketClientMethod(TimeoutMilliseconds = 300 * 1000)]
        Task<PrintKartDetailReportArgs.Response> PrintKartDetailReport(int kartId, ReportOutput output, IEnumerable<Tuple<string, int>> copies);

        [WebSocketClientMethod(TimeoutMilliseconds = 300 * 1000)]
        Task<PrintFormationAnalysisArgs.Response> PrintFormationAnalysisReport(int[] sessionIds, ReportOutput output, IEnumerable<Tuple<string, int>> printerOptions);

        [WebSocketClientMethod(TimeoutMilliseconds = 300 * 1000)]
        Task<PrintEventPenaltiesArgs.Response> PrintEventPenalties(int eventId, ReportOutput output, IEnumerable<Tuple<string, int>> printerOptions);

        [WebSocketClientMethod(TimeoutMilliseconds = 300 * 1000)]
        Task<PrintSessionBestLaptimesArgs.Response> PrintSessionBestLaptimes(int[] sessionIds, ReportOutput output, IEnumerable<Tuple<string, int>> printerOptions);
    }
}
