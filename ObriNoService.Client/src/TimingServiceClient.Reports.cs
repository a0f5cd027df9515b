/*
 * Turns report-printing requests into command objects and hands each one to a single query call on
 * the enclosing client's `_tsc` member. Each method copies its arguments into the matching
 * contract type and sends it with that type's `Command` value. It returns the resulting task
 * without awaiting it, so the caller receives the response task directly. Every method converts
 * the caller's (printer name, copy count) tuples into a `PrintOption` array the same way. The
 * methods share no state besides `_tsc`, so they can be called in any order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using ObriNo.Core.Enums;
using ObriNoService.Contracts;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Command.Reports;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using Newtonsoft.Json;
using SuperSocket.ClientEngine;
using WebSocket4Net;

namespace ObriNoService.Client
{
    public partial class TimingServiceClient : ITimingServiceClient, IDisposable
    {
        public partial class ReportsImpl : IReports
        {
            /// <summary>
            /// Prints results for chosen competitors in one session, with an option to hide sector
            /// times and a chosen sort order. The contract carries a list of sessions, but this
            /// method only ever sends one.
            /// </summary>
            public Task<PrintCompetitorResultArgs.Response> PrintCompetitorResult(int eventId,
                                                                                  int sessionId,
                                                                                  int[] raceCompetitorIds,
                                                                                  bool hideSectorTimes,
                                                                                  CompetitorResultSort sortOrder,
                                                                                  ReportOutput output,
                                                                                  IEnumerable<Tuple<string, int>> printerOptions)
            {
                // The single `sessionId` is wrapped in a one-element array, so session 7 is sent
                // as `SessionIds = [7]`. `raceCompetitorIds` is passed by reference as given. The
                // method itself does not check for null or empty arrays.
                return _tsc.Query<PrintCompetitorResultArgs, PrintCompetitorResultArgs.Response>
                    (PrintCompetitorResultArgs.Command, new PrintCompetitorResultArgs
                    {
                        EventId = eventId,
                        SessionIds = new[] {sessionId},
                        RaceCompetitorIds = raceCompetitorIds,
                        HideSectorTimes = hideSectorTimes,
                        SortOrder = sortOrder,
                        Output = output,
                        PrinterOptions = printerOptions.Select(x => new PrintOption { PrinterName = x.Item1, NumberOfCopies = x.Item2 }).ToArray()
                    });
            }

            /// <summary>
            /// Prints starting grids for one or more sessions in the given grid format. `format` is
            /// copied as-is, and the session array is passed through unchanged.
            /// </summary>
            public Task<PrintGridArgs.Response> PrintGrid(int[] sessionIds,
                                                          GridReportFormat format,
                                                          ReportOutput output,
                                                          IEnumerable<Tuple<string, int>> printerOptions)
            {
                // This method is not `async`. A null `printerOptions` therefore makes `Select`
                // throw `ArgumentNullException` straight to the caller instead of faulting the
                // returned task. That throw happens before any query is issued.
                return _tsc.Query<PrintGridArgs, PrintGridArgs.Response>(PrintGridArgs.Command, new PrintGridArgs
                {
                    SessionIds = sessionIds,
                    Format= format,
                    Output = output,
                    PrinterOptions = printerOptions.Select(x => new PrintOption { PrinterName = x.Item1, NumberOfCopies = x.Item2 }).ToArray()
                });
            }

            /// <summary>
            /// Prints the grid calculation for the given sessions. It follows the same pattern as
            /// `PrintGrid` but sends no format value.
            /// </summary>
            public Task<PrintGridCalculationArgs.Response> PrintGridCalculation(int[] sessionIds,
                                                                                ReportOutput output,
                                                                                IEnumerable<Tuple<string, int>> printerOptions)
            {
                // Copy counts are forwarded unchanged, so zero or negative values in the tuples
                // reach the contract unaltered.
                return _tsc.Query<PrintGridCalculationArgs, PrintGridCalculationArgs.Response>(
                    PrintGridCalculationArgs.Command, new PrintGridCalculationArgs
                    {
                        SessionIds = sessionIds,
                        Output = output,
                        PrinterOptions = printerOptions.Select(x => new PrintOption { PrinterName = x.Item1, NumberOfCopies = x.Item2 }).ToArray()
                    });
            }

            /// <summary>
            /// Prints the driver list for each of the given sessions. Only the session array,
            /// output target and printer options are sent.
            /// </summary>
            public Task<PrintSessionDriverListArgs.Response> PrintSessionDriverList(int[] sessionIds,
                                                                                    ReportOutput output,
                                                                                    IEnumerable<Tuple<string, int>> printerOptions)
            {
                // The returned task is exactly the one produced by `Query`. Any failure from the
                // query is observed by whoever awaits the result, not inside this method.
                return _tsc
                    .Query<PrintSessionDriverListArgs, PrintSessionDriverListArgs.Response>(PrintSessionDriverListArgs.Command,
                    new PrintSessionDriverListArgs
                    {
                        SessionIds = sessionIds,
                        Output = output,
                        PrinterOptions = printerOptions.Select(x => new PrintOption
                        {
                            PrinterName = x.Item1,
                            NumberOfCopies = x.Item2
                        }).ToArray()
                    });
            }


            /// <summary>
            /// Prints heat grids for an event, optionally limited to one group. `heatGrids` goes
            /// into `SessionGrids`, `printAllHeats` goes into `PrintAllHeats`, and `pagePerClass`
            /// goes into `PrintPagePerClass`. The parameter order differs from the contract's
            /// property names, so keep the mapping aligned when changing either side.
            /// </summary>
            public Task<PrintHeatGridsArgs.Response> PrintHeatGrids(int eventId,
                                                                    int? groupId,
                                                                    HeatGridInfo[] heatGrids,
                                                                    ReportOutput output,
                                                                    IEnumerable<Tuple<string, int>> printerOptions,
                                                                    bool printAllHeats,
                                                                    bool pagePerClass)
            {
                // A null `groupId` is sent as null rather than replaced with a default. The
                // `heatGrids` array reference is placed into the arguments without copying.
                return _tsc
                    .Query<PrintHeatGridsArgs, PrintHeatGridsArgs.Response>(PrintHeatGridsArgs.Command,
                    new PrintHeatGridsArgs
                    {
                        EventId = eventId,
                        GroupId = groupId,
                        PrintAllHeats = printAllHeats,
                        SessionGrids = heatGrids,
                        Output = output,
                        PrintPagePerClass = pagePerClass,
                        PrinterOptions = printerOptions.Select(x => new PrintOption
                        {
                            PrinterName = x.Item1,
                            NumberOfCopies = x.Item2
                        }).ToArray()
                    });
            }

            /// <summary>
            /// Prints the race start report for one session. Unlike most methods here, it takes a
            /// single `sessionId` and sends it as a scalar `SessionId`, not as an array.
            /// </summary>
            public Task<PrintRaceStartReportArgs.Response> PrintRaceStartReport(int sessionId,
                                                                                ReportOutput output,
                                                                                IEnumerable<Tuple<string, int>> printerOptions)
            {
                // The printer tuples are projected in the same way as in the other methods. Each
                // `Item1` becomes `PrinterName` and each `Item2` becomes `NumberOfCopies`.
                return _tsc
                    .Query<PrintRaceStartReportArgs, PrintRaceStartReportArgs.Response>(PrintRaceStartReportArgs.Command,
                    new PrintRaceStartReportArgs
                    {
                        SessionId = sessionId,
                        Output = output,
                        PrinterOptions = printerOptions.Select(x => new PrintOption { PrinterName = x.Item1, NumberOfCopies = x.Item2 }).ToArray()
                    });
            }

            /// <summary>
            /// Prints lap charts for the given sessions, sending the session array, output target
            /// and printer options.
            /// </summary>
            public Task<PrintLapChartArgs.Response> PrintLapChart(int[] sessionIds,
                                                                  ReportOutput output,
                                                                  IEnumerable<Tuple<string, int>> printerOptions)
            {
                return _tsc
                    .Query<PrintLapChartArgs, PrintLapChartArgs.Response>(PrintLapChartArgs.Command,
                    new PrintLapChartArgs
                    {
                        SessionIds = sessionIds,
                        Output = output,
                        PrinterOptions = printerOptions.Select(x => new PrintOption { PrinterName = x.Item1, NumberOfCopies = x.Item2 }).ToArray()
                    });
            }


            /// <summary>
            /// Prints the event's competitor list, filtered by class ids and four independent
            /// flags. These are novices, unmatched transponders, members and hire transponders.
            /// Each flag is copied to the property of the same meaning.
            /// </summary>
            public Task<PrintCompetitorListArgs.Response> PrintCompetitorList(int eventId,
                                                                              int[] classes,
                                                                              bool novicesOnly,
                                                                              bool unmatchedTranspondersOnly,
                                                                              bool membersOnly,
                                                                              bool hireTranspondersOnly,
                                                                              ReportOutput output,
                                                                              IEnumerable<Tuple<string, int>> printerOptions)
            {
                // `classes` is forwarded as given. This method gives no special meaning to a null
                // or empty class array.
                return _tsc
                    .Query<PrintCompetitorListArgs, PrintCompetitorListArgs.Response>(PrintCompetitorListArgs.Command,
                    new PrintCompetitorListArgs
                    {
                        EventId = eventId,
                        Classes = classes,
                        NovicesOnly = novicesOnly,
                        UnmatchedTranspondersOnly = unmatchedTranspondersOnly,
                        MembersOnly = membersOnly,
                        HireTranspondersOnly = hireTranspondersOnly,
                        Output = output,
                        PrinterOptions = printerOptions.Select(x => new PrintOption { PrinterName = x.Item1, NumberOfCopies = x.Item2 }).ToArray()
                    });
            }


            /// <summary>
            /// Prints lap times for selected event competitors across selected sessions. Both id
            /// arrays are passed through unchanged.
            /// </summary>
            public Task<PrintCompetitorLaptimesArgs.Response> PrintCompetitorLaptimes(int eventId,
                                                                                      int[] eventCompetitorIds,
                                                                                      int[] sessionIds,
                                                                                      ReportOutput output,
                                                                                      IEnumerable<Tuple<string, int>> printerOptions)
            {
                // `eventCompetitorIds` and `sessionIds` are separate arrays and are not paired
                // index by index here; each is simply forwarded.
                return _tsc
                    .Query<PrintCompetitorLaptimesArgs, PrintCompetitorLaptimesArgs.Response>(PrintCompetitorLaptimesArgs.Command,
                    new PrintCompetitorLaptimesArgs
                    {
                        EventId = eventId,
                        EventCompetitorIds = eventCompetitorIds,
                        SessionIds = sessionIds,
                        Output = output,
                        PrinterOptions = printerOptions.Select(x => new PrintOption { PrinterName = x.Item1, NumberOfCopies = x.Item2 }).ToArray()
                    });
            }


            /// <summary>
            /// Prints a merged result for an event. It can also show percentage differences limited
            /// by `percentageDiffCutoff`.
            /// </summary>
            public Task<PrintMergeResultArgs.Response> PrintMergeResult(int mergeId,
                                                                        int eventId,
                                                                        ReportOutput output,
                                                                        IEnumerable<Tuple<string, int>> printerOptions,
                                                                        bool showPercentageDiff,
                                                                        int percentageDiffCutoff)
            {
                // `percentageDiffCutoff` is sent even when `showPercentageDiff` is false. This
                // method neither checks its range nor clears it.
                return _tsc
                    .Query<PrintMergeResultArgs, PrintMergeResultArgs.Response>(PrintMergeResultArgs.Command,
                    new PrintMergeResultArgs
                    {
                        MergeId = mergeId,
                        EventId = eventId,
                        Output = output,
                        PrinterOptions = printerOptions.Select(x => new PrintOption
                        {
                            PrinterName = x.Item1, NumberOfCopies = x.Item2
                        }).ToArray(),
                        ShowPercentageDiff = showPercentageDiff,
                        PercentageDiffCutoff = percentageDiffCutoff
                    });
            }


            /// <summary>
            /// Prints the event's best lap times, capped at `maxToPrintPerClass` entries per class.
            /// It can be limited to official sessions.
            /// </summary>
            public Task<PrintEventBestLaptimesArgs.Response> PrintEventBestLaptimes(int eventId,
                                                                                    bool restrictToOfficialSessions,
                                                                                    int maxToPrintPerClass,
                                                                                    ReportOutput output,
                                                                                    IEnumerable<Tuple<string, int>> printerOptions)
            {
                // `MaxToPrintPerClass` is sent exactly as supplied, with no clamping, so a value
                // of 0 reaches the contract as 0.
                return _tsc
                    .Query<PrintEventBestLaptimesArgs, PrintEventBestLaptimesArgs.Response>(PrintEventBestLaptimesArgs.Command,
                    new PrintEventBestLaptimesArgs
                    {
                        EventId = eventId,
                        Output = output,
                        PrinterOptions = printerOptions.Select(x => new PrintOption
                        {
                            PrinterName = x.Item1, NumberOfCopies = x.Item2
                        }).ToArray(),
                        RestrictToOfficialSessions = restrictToOfficialSessions,
                        MaxToPrintPerClass = maxToPrintPerClass
                    });            
            }


            /// <summary>
            /// Prints a championship table. Here the printer tuples arrive as `copies`, but they
            /// are converted exactly like `printerOptions` elsewhere.
            /// </summary>
            public Task<PrintChampionshipTableArgs.Response> PrintChampionshipTable(int championshipId,
                                                                                    bool compressed,
                                                                                    ReportOutput output,
                                                                                    IEnumerable<Tuple<string, int>> copies)
            {
                // The `compressed` flag is what fills `PrintSummary`. Passing `compressed = true`
                // sets `PrintSummary = true`.
                return _tsc
                    .Query<PrintChampionshipTableArgs, PrintChampionshipTableArgs.Response>(PrintChampionshipTableArgs.Command,
                    new PrintChampionshipTableArgs
                    {
                        ChampionshipId = championshipId,
                        Output = output,
                        PrinterOptions = copies.Select(x => new PrintOption
                        {
                            PrinterName = x.Item1, NumberOfCopies = x.Item2
                        }).ToArray(),
                        PrintSummary = compressed
                    });
            }


            /// <summary>
            /// Prints the notifications report for an event, restricted to the given sessions.
            /// </summary>
            public Task<PrintNotificationsReportArgs.Response> PrintNotificationsReport(int eventId,
                                                                                        int[] sessionIds,
                                                                                        ReportOutput output,
                                                                                        IEnumerable<Tuple<string, int>> printerOptions)
            {
                // `SessionIds` is set after `PrinterOptions`, but object-initializer order here
                // only affects evaluation order. A null `printerOptions` throws before
                // `SessionIds` is assigned.
                return _tsc
                           .Query<PrintNotificationsReportArgs, PrintNotificationsReportArgs.Response>(PrintNotificationsReportArgs.Command,
                    new PrintNotificationsReportArgs
                    {
                        EventId = eventId,
                        Output = output,
                        PrinterOptions = printerOptions.Select(x => new PrintOption
                        {
                            PrinterName = x.Item1, NumberOfCopies = x.Item2
                        }).ToArray(),
                        SessionIds = sessionIds,
                    });
            }

            /// <summary>
            /// Prints the trophy report for an event. `bestLapTrophies` selects the best-lap trophy
            /// mode, and `trophyClassMap` is forwarded as `TrophyClassMap`.
            /// </summary>
            public Task<PrintTrophyReportArgs.Response> PrintTrophyReport(int eventId,
                                                                          bool bestLapTrophies,
                                                                          TrophyReportClassMap[] trophyClassMap,
                                                                          ReportOutput output,
                                                                          IEnumerable<Tuple<string, int>> printerOptions)
            {
                // The `trophyClassMap` array reference is placed into the arguments without
                // copying, so changes to the array after this call are not isolated from the
                // request object.
                return _tsc
                    .Query<PrintTrophyReportArgs, PrintTrophyReportArgs.Response>(PrintTrophyReportArgs.Command,
                    new PrintTrophyReportArgs
                    {
                        EventId = eventId,
                        BestLapTrophies = bestLapTrophies,
                        TrophyClassMap  = trophyClassMap,
                        Output = output,
                        PrinterOptions = printerOptions.Select(x => new PrintOption
                        {
                            PrinterName = x.Item1, NumberOfCopies = x.Item2
                        }).ToArray(),
                    });
            }

            /// <summary>
            /// Prints the bumper non-compliance report for the given sessions. It takes its printer
            /// tuples as `copies` and sends them through the same projection as the others.
            /// </summary>
            public Task<PrintBumperNonComplianceArgs.Response> PrintBumperNonComplianceReport(int[] sessionIds,
                                                                                              ReportOutput output,
                                                                                              IEnumerable<Tuple<string, int>> copies)
            {
                // The command constant and argument type are `PrintBumperNonComplianceArgs`, while
                // the method name adds `Report`. Search by the contract name when tracing this
                // call.
                return _tsc
                    .Query<PrintBumperNonComplianceArgs, PrintBumperNonComplianceArgs.Response>(PrintBumperNonComplianceArgs.Command,
                    new PrintBumperNonComplianceArgs
                    {
                        SessionIds = sessionIds,
                        Output = output,
                        PrinterOptions = copies.Select(x => new PrintOption
                        {
                            PrinterName = x.Item1, NumberOfCopies = x.Item2
                        }).ToArray(),
                    });
            }
        }
    }
}
