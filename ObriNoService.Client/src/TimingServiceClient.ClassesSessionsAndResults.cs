/*
 * Thin request builders for the partial TimingServiceClient. Each public method copies its
 * parameters into a new ...Args contract object and passes it, with that type's static Command
 * value, to the shared Query or CachedQuery helper. The helper's Task is returned without awaiting
 * it. No method here keeps state of its own, and no call depends on another having run first.
 * Printers, countries and non-archived race classes go through CachedQuery; every other request
 * goes through Query.
 */
using System.Threading.Tasks;
using ObriNo.Core.Enums;
using static ObriNo.Core.Model.TimeStamp;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Command.Reports;
using ObriNoService.Contracts.Dto;
using System;
using System.Linq;

namespace ObriNoService.Client
{
    public partial class TimingServiceClient : ITimingServiceClient, IDisposable
    {
        #region IPromoters implementation

        /// <summary>
        /// Sends the whole officialRoles array as Roles for one promoter, passed through unchanged.
        /// Whether it replaces or merges the stored roles is decided by whoever handles
        /// UpdatePromoterOfficialRolesArgs.Command, not here.
        /// </summary>
        public Task<UpdatePromoterOfficialRolesArgs.Response> UpdatePromoterOfficialRoles(int promoterId, OfficialRoleInfo[] officialRoles)
        {
            return Query<UpdatePromoterOfficialRolesArgs, UpdatePromoterOfficialRolesArgs.Response>(UpdatePromoterOfficialRolesArgs.Command, new UpdatePromoterOfficialRolesArgs
            {
                PromoterId = promoterId,
                Roles = officialRoles
            });
        }

        /// <summary>
        /// Same shape as UpdatePromoterOfficialRoles, but the array goes into DefaultOfficials. The
        /// promoter id and array are forwarded without checks, so null or empty values reach the
        /// request as given.
        /// </summary>
        public Task<UpdatePromoterDefaultOfficialsArgs.Response> UpdatePromoterDefaultOfficials(int promoterId, DefaultOfficialInfo[] defaultOfficials)
        {
            return Query<UpdatePromoterDefaultOfficialsArgs, UpdatePromoterDefaultOfficialsArgs.Response>(UpdatePromoterDefaultOfficialsArgs.Command, new UpdatePromoterDefaultOfficialsArgs
            {
                PromoterId = promoterId,
                DefaultOfficials = defaultOfficials
            });
        }

        #endregion

        /// <summary>
        /// Builds the creation request for a race class. UpdateRaceClass sends exactly the same
        /// fields plus RaceClassId, so a new class setting should be added to both methods. The
        /// signature holds many adjacent bool and string parameters (four flags after subClasses,
        /// four colour strings at the end). Positional callers must keep this exact order, because
        /// swapping two of them still compiles and silently stores the wrong value.
        /// </summary>
        public Task<AddRaceClassArgs.Response> AddRaceClass(string code, string name, SubClassInfo[] subClasses, bool allowSubClassLapRecords, bool isArchived, bool isChampClass, bool allowPersonalTransponders, Precision precision, bool isOwnerDriver, int penaltySchemeId, string numberBgColour, string numberFgColour, string noviceNumberBgColour, string noviceNumberFgColour)
        {
            return Query<AddRaceClassArgs, AddRaceClassArgs.Response>(AddRaceClassArgs.Command, new AddRaceClassArgs
            {
                Code = code,
                Name = name,
                SubClasses = subClasses,
                AllowPersonalTransponders = allowPersonalTransponders,
                AllowSubClassLapRecords = allowSubClassLapRecords,
                IsArchived = isArchived,
                IsChampClass = isChampClass,
                Precision = precision,
                IsOwnerDriver = isOwnerDriver,
                PenaltySchemeId = penaltySchemeId,

                NumberBgColour = numberBgColour,
                NumberFgColour = numberFgColour,
                NoviceNumberBgColour = noviceNumberBgColour,
                NoviceNumberFgColour = noviceNumberFgColour,
            });
        }

        #region IClasses implementation

        /// <summary>
        /// The id parameter becomes RaceClassId. The other parameters line up one-for-one with
        /// AddRaceClass, in the same positional order, and map to the same properties.
        /// </summary>
        public Task<UpdateRaceClassArgs.Response> UpdateRaceClass(int id, string code, string name, SubClassInfo[] subClasses, bool allowSubClassLapRecords, bool isArchived, bool isChampClass, bool allowPersonalTransponders, Precision precision, bool isOwnerDriver, int penaltySchemeId, string numberBgColour, string numberFgColour, string noviceNumberBgColour, string noviceNumberFgColour)
        {
            return Query<UpdateRaceClassArgs, UpdateRaceClassArgs.Response>(UpdateRaceClassArgs.Command, new UpdateRaceClassArgs
            {
                RaceClassId = id,
                Code = code,
                Name = name,
                SubClasses = subClasses,
                AllowPersonalTransponders = allowPersonalTransponders,
                AllowSubClassLapRecords = allowSubClassLapRecords,
                IsArchived = isArchived,
                IsChampClass = isChampClass,
                Precision = precision,
                IsOwnerDriver = isOwnerDriver,
                PenaltySchemeId = penaltySchemeId,

                NumberBgColour = numberBgColour,
                NumberFgColour = numberFgColour,
                NoviceNumberBgColour = noviceNumberBgColour,
                NoviceNumberFgColour = noviceNumberFgColour,
            });
        }

        #endregion

        /// <summary>
        /// Routed through CachedQuery, not Query. forceReload is handed straight to the helper, so
        /// GetPrinters(false) and GetPrinters(true) build an identical empty request and differ
        /// only in that flag.
        /// </summary>
        public Task<GetPrintersArgs.Response> GetPrinters(bool forceReload)
        {
            return CachedQuery<GetPrintersArgs, GetPrintersArgs.Response>(GetPrintersArgs.Command, new GetPrintersArgs(), forceReload);
        }

        /// <summary>
        /// Follows the GetPrinters pattern: an empty GetCountriesArgs with the caller's forceReload
        /// passed through to CachedQuery.
        /// </summary>
        public Task<GetCountriesArgs.Response> GetCountries(bool forceReload)
        {
            return CachedQuery<GetCountriesArgs, GetCountriesArgs.Response>(GetCountriesArgs.Command, new GetCountriesArgs(), forceReload);
        }

        /// <summary>
        /// Unlike GetPrinters, this always goes through plain Query and takes no reload flag; the
        /// request object carries no fields.
        /// </summary>
        public Task<GetSystemPrintersArgs.Response> GetSystemPrinters()
        {
            return Query<GetSystemPrintersArgs, GetSystemPrintersArgs.Response>(GetSystemPrintersArgs.Command, new GetSystemPrintersArgs());
        }

        public Task<GetPrinterArgs.Response> GetPrinter(int printerId)
        {
            return Query<GetPrinterArgs, GetPrinterArgs.Response>(GetPrinterArgs.Command, new GetPrinterArgs
            {
                PrinterId = printerId
            });
        }

        /// <summary>
        /// numberOfResults and numberOfGrids are forwarded as given, with no range check on the
        /// client side. Zero or negative counts reach the request unchanged.
        /// </summary>
        public Task<AddPrinterArgs.Response> AddPrinter(string friendlyName, string printerName, int numberOfResults, int numberOfGrids, bool isDefault)
        {
            return Query<AddPrinterArgs, AddPrinterArgs.Response>(AddPrinterArgs.Command, new AddPrinterArgs
            {
                FriendlyName = friendlyName,
                PrinterName = printerName,
                NumberOfResults = numberOfResults,
                NumberOfGrids = numberOfGrids,
                IsDefault = isDefault
            });
        }

        /// <summary>
        /// Mirrors AddPrinter with PrinterId added in front. The two string parameters friendlyName
        /// and printerName are adjacent, so positional callers must not swap them.
        /// </summary>
        public Task<UpdatePrinterArgs.Response> UpdatePrinter(int printerId, string friendlyName, string printerName, int numberOfResults, int numberOfGrids, bool isDefault)
        {
            return Query<UpdatePrinterArgs, UpdatePrinterArgs.Response>(UpdatePrinterArgs.Command, new UpdatePrinterArgs
            {
                PrinterId = printerId,
                FriendlyName = friendlyName,
                PrinterName = printerName,
                NumberOfResults = numberOfResults,
                NumberOfGrids = numberOfGrids,
                IsDefault = isDefault
            });
        }

        #region point schemes

        /// <summary>
        /// excludedScore, dnsScore, dnfScore and every entry of scores travel as strings, not
        /// numbers. Any parsing or validation of their format happens wherever the request is
        /// handled, not in this method.
        /// </summary>
        public Task<AddPointSchemeArgs.Response> AddPointScheme(string pointSchemeName, PointSchemeTypeInfo pointSchemeType, bool archived, bool membersOnly, string excludedScore, string dnsScore, string dnfScore, string[] scores)
        {
            return Query<AddPointSchemeArgs, AddPointSchemeArgs.Response>(AddPointSchemeArgs.Command, new AddPointSchemeArgs
            {
                PointSchemeName = pointSchemeName,
                PointSchemeType = pointSchemeType,
                Archived = archived,
                MembersOnly = membersOnly,
                ExcludedScore = excludedScore,
                DnsScore = dnsScore,
                DnfScore = dnfScore,
                Scores = scores
            });
        }

        /// <summary>
        /// Same field set as AddPointScheme plus PointSchemeId. Keep the two methods in step when a
        /// scheme setting is added.
        /// </summary>
        public Task<UpdatePointSchemeArgs.Response> UpdatePointScheme(int pointSchemeId, string pointSchemeName, PointSchemeTypeInfo pointSchemeType, bool archived, bool membersOnly, string excludedScore, string dnsScore, string dnfScore, string[] scores)
        {
            return Query<UpdatePointSchemeArgs, UpdatePointSchemeArgs.Response>(UpdatePointSchemeArgs.Command, new UpdatePointSchemeArgs
            {
                PointSchemeId = pointSchemeId,
                PointSchemeName = pointSchemeName,
                PointSchemeType = pointSchemeType,
                Archived = archived,
                MembersOnly = membersOnly,
                ExcludedScore = excludedScore,
                DnsScore = dnsScore,
                DnfScore = dnfScore,
                Scores = scores
            });
        }

        public Task<GetPointSchemeArgs.Response> GetPointScheme(int pointSchemeId)
        {
            return Query<GetPointSchemeArgs, GetPointSchemeArgs.Response>(GetPointSchemeArgs.Command, new GetPointSchemeArgs
            {
                PointSchemeId = pointSchemeId
            });
        }

        #endregion

        public Task<GetPromotersArgs.Response> GetPromoters()
        {
            return Query<GetPromotersArgs, GetPromotersArgs.Response>(GetPromotersArgs.Command, new GetPromotersArgs());
        }

        /// <summary>
        /// championshipId has no default, so callers must pass it, even if only as null. sessionId
        /// and showAllCompetitors default to null, and a null is forwarded as-is rather than
        /// replaced, which lets the request tell "not given" apart from false or zero.
        /// </summary>
        public Task<GetEventCompetitorsArgs.Response> GetEventCompetitors(int eventId, int? championshipId, int? sessionId = null, bool? showAllCompetitors = null)
        {
            return Query<GetEventCompetitorsArgs, GetEventCompetitorsArgs.Response>(GetEventCompetitorsArgs.Command, new GetEventCompetitorsArgs
            {
                EventId = eventId,
                ChampionshipId = championshipId,
                SessionId = sessionId,
                ShowAllCompetitors = showAllCompetitors
            });
        }

        public Task<GetEventCompetitorInfoArgs.Response> GetEventCompetitorInfo(int eventId)
        {
            return Query<GetEventCompetitorInfoArgs, GetEventCompetitorInfoArgs.Response>(GetEventCompetitorInfoArgs.Command, new GetEventCompetitorInfoArgs
            {
                EventId = eventId
            });
        }

        /// <summary>
        /// GetEventSessions and GetEventSessionList below build requests of the same shape, one
        /// EventId each, but use different Args types and Command values. They are separate calls,
        /// not aliases.
        /// </summary>
        public Task<GetEventSessionsArgs.Response> GetEventSessions(int eventId)
        {
            return Query<GetEventSessionsArgs, GetEventSessionsArgs.Response>(GetEventSessionsArgs.Command, new GetEventSessionsArgs
            {
                EventId = eventId
            });
        }

        public Task<GetEventSessionListArgs.Response> GetEventSessionList(int eventId)
        {
            return Query<GetEventSessionListArgs, GetEventSessionListArgs.Response>(GetEventSessionListArgs.Command, new GetEventSessionListArgs
            {
                EventId = eventId
            });
        }

        public Task<GetSessionArgs.Response> GetSession(int sessionId)
        {
            return Query<GetSessionArgs, GetSessionArgs.Response>(GetSessionArgs.Command, new GetSessionArgs
            {
                SessionId = sessionId
            });
        }

        public Task<GetSessionEventsArgs.Response> GetSessionEvents(int sessionId)
        {
            return Query<GetSessionEventsArgs, GetSessionEventsArgs.Response>(GetSessionEventsArgs.Command, new GetSessionEventsArgs
            {
                SessionId = sessionId
            });
        }
        
        public Task<GetSessionCommentArgs.Response> GetSessionComment(int sessionId)
        {
            return Query<GetSessionCommentArgs, GetSessionCommentArgs.Response>(GetSessionCommentArgs.Command, new GetSessionCommentArgs
            {
                SessionId = sessionId
            });
        }

        /// <summary>
        /// newComment is stored under the property name Comment. A null or empty string is sent
        /// unchanged.
        /// </summary>
        public Task<UpdateSessionCommentArgs.Response> UpdateSessionComment(int sessionId, string newComment)
        {
            return Query<UpdateSessionCommentArgs, UpdateSessionCommentArgs.Response>(UpdateSessionCommentArgs.Command, new UpdateSessionCommentArgs
            {
                SessionId = sessionId,
                Comment = newComment
            });
        }

        /// <summary>
        /// The element type is written as Contracts.Command.SessionStartTimeInfo. Inside namespace
        /// ObriNoService.Client this resolves to
        /// ObriNoService.Contracts.Command.SessionStartTimeInfo. resetRaceNumbers rides along in
        /// the same request as the start times, so both go out together in one call.
        /// </summary>
        public Task<SetSessionStartTimesArgs.Response> SetSessionStartTimes(int eventId, Contracts.Command.SessionStartTimeInfo[] startTimes, bool resetRaceNumbers)
        {
            return Query<SetSessionStartTimesArgs, SetSessionStartTimesArgs.Response>(SetSessionStartTimesArgs.Command, new SetSessionStartTimesArgs
            {
                EventId = eventId,
                StartTimes = startTimes,
                ResetRaceNumbers = resetRaceNumbers
            });
        }

        public Task<SetSessionDurationsArgs.Response> SetSessionDurations(int eventId, Contracts.Command.SessionDurationInfo[] durations)
        {
            return Query<SetSessionDurationsArgs, SetSessionDurationsArgs.Response>(SetSessionDurationsArgs.Command, new SetSessionDurationsArgs
            {
                EventId = eventId,
                Durations = durations
            });
        }

        /// <summary>
        /// numberMap is sent under the property name SessionNumbering. Search for that name, not
        /// the parameter name, when tracing it on the receiving side.
        /// </summary>
        public Task<SetRaceNumbersArgs.Response> SetRaceNumbers(int eventId, Contracts.Command.SessionRaceNumberInfo[] numberMap)
        {
            return Query<SetRaceNumbersArgs, SetRaceNumbersArgs.Response>(SetRaceNumbersArgs.Command, new SetRaceNumbersArgs
            {
                EventId = eventId,
                SessionNumbering = numberMap
            });
        }

        public Task<GetMeetingExclusionInfoArgs.Response> GetMeetingExclusionInfo(int eventId, int eventCompetitorId)
        {
            return Query<GetMeetingExclusionInfoArgs, GetMeetingExclusionInfoArgs.Response>(GetMeetingExclusionInfoArgs.Command, new GetMeetingExclusionInfoArgs
            {
                EventId = eventId,
                EventCompetitorId = eventCompetitorId
            });
        }

        /// <summary>
        /// printOptions is reshaped before sending: each Tuple becomes a PrintOption with Item1 as
        /// PrinterName and Item2 as NumberOfCopies, so ("Office", 2) turns into PrinterName
        /// "Office", NumberOfCopies 2. ToArray runs the projection right away. Because the method
        /// is not async, a null printOptions makes Select throw ArgumentNullException at call time,
        /// not inside the returned Task. An empty array yields an empty PrinterOptions. option is
        /// stored as ExclusionOption.
        /// </summary>
        public Task<ExcludeFromMeetingArgs.Response> ExcludeFromMeeting(int eventId, int eventCompetitorId, ExcludeFromMeetingType option, string exclusionComment, int[] sessionIdsToReissue, Tuple<string, int>[] printOptions)
        {
            return Query<ExcludeFromMeetingArgs, ExcludeFromMeetingArgs.Response>(ExcludeFromMeetingArgs.Command, new ExcludeFromMeetingArgs
            {
                EventId = eventId,
                EventCompetitorId = eventCompetitorId,
                ExclusionOption = option,
                ExclusionComment = exclusionComment,
                SessionIdsToReissue = sessionIdsToReissue,
                PrinterOptions = printOptions.Select(x => new PrintOption
                {
                    PrinterName = x.Item1,
                    NumberOfCopies = x.Item2
                }).ToArray()
            });
        }

        /// <summary>
        /// Uses the same tuple-to-PrintOption projection as ExcludeFromMeeting, with the same eager
        /// evaluation and the same synchronous throw on a null printOptions. It carries no option
        /// or comment, only the competitor, the sessions to reissue and the print settings.
        /// </summary>
        public Task<CancelExclusionFromMeetingArgs.Response> CancelExclusionFromMeeting(int eventId, int eventCompetitorId, int[] sessionIdsToReissue, Tuple<string, int>[] printOptions)
        {
            return Query<CancelExclusionFromMeetingArgs, CancelExclusionFromMeetingArgs.Response>(CancelExclusionFromMeetingArgs.Command, new CancelExclusionFromMeetingArgs
            {
                EventId = eventId,
                EventCompetitorId = eventCompetitorId,
                SessionIdsToReissue = sessionIdsToReissue,
                PrinterOptions = printOptions.Select(x => new PrintOption
                {
                    PrinterName = x.Item1,
                    NumberOfCopies = x.Item2
                }).ToArray()
            });
        }

        #region competitor/ results

        public Task<GetMergeArgs.Response> GetMerge(int mergeId)
        {
            return Query<GetMergeArgs, GetMergeArgs.Response>(GetMergeArgs.Command, new GetMergeArgs
            {
                MergeId = mergeId
            });
        }

        public Task<GetCompetitorArgs.Response> GetCompetitor(int eventCompetitorId)
        {
            return Query<GetCompetitorArgs, GetCompetitorArgs.Response>(GetCompetitorArgs.Command, new GetCompetitorArgs
            {
                EventCompetitorId = eventCompetitorId
            });
        }

        public Task<GetRaceCompetitorArgs.Response> GetRaceCompetitor(int raceCompetitorId)
        {
            return Query<GetRaceCompetitorArgs, GetRaceCompetitorArgs.Response>(GetRaceCompetitorArgs.Command, new GetRaceCompetitorArgs
            {
                RaceCompetitorId = raceCompetitorId
            });
        }

        public Task<GetSessionCompetitorsArgs.Response> GetSessionCompetitors(int sessionId)
        {
            return Query<GetSessionCompetitorsArgs, GetSessionCompetitorsArgs.Response>(GetSessionCompetitorsArgs.Command, new GetSessionCompetitorsArgs
            {
                SessionId = sessionId
            });
        }

        /// <summary>
        /// Takes only a session id. CalculateGrid below is the variant that accepts an event,
        /// several sessions and grid options.
        /// </summary>
        public Task<RegenerateGridArgs.Response> RegenerateGrid(int sessionId)
        {
            return Query<RegenerateGridArgs, RegenerateGridArgs.Response>(RegenerateGridArgs.Command, new RegenerateGridArgs
            {
                SessionId = sessionId
            });
        }

        /// <summary>
        /// Among the optional arguments, only sessionGridSettings is normalised: null is replaced
        /// by an empty SessionGridSettingsInfo array, so SessionGridSettings is never null in the
        /// request. splitByClass, splitBySubClass, gridClassOrder, gridTypeId, tiebreakId and
        /// option stay null when omitted. option is sent as GridOption.
        /// </summary>
        public Task<CalculateGridArgs.Response> CalculateGrid(int eventId, int[] sessionIds, bool? splitByClass = null, bool? splitBySubClass = null, string[] gridClassOrder = null, SessionGridSettingsInfo[] sessionGridSettings = null, int? gridTypeId = null, int? tiebreakId = null, GridOption? option = null)
        {
            return Query<CalculateGridArgs, CalculateGridArgs.Response>(CalculateGridArgs.Command, new CalculateGridArgs
            {
                EventId = eventId,
                SessionIds = sessionIds,
                SplitByClass = splitByClass,
                SplitBySubClass = splitBySubClass,
                GridClassOrder = gridClassOrder,
                SessionGridSettings = sessionGridSettings ?? new SessionGridSettingsInfo[] { },
                GridTypeId = gridTypeId,
                TiebreakId = tiebreakId,
                GridOption = option
            });
        }

        /// <summary>
        /// eventId defaults to null and is forwarded unchanged, so a call with no argument sends a
        /// request whose EventId is null.
        /// </summary>
        public Task<GetNextRaceGridArgs.Response> GetNextRaceGrid(int? eventId = null)
        {
            return Query<GetNextRaceGridArgs, GetNextRaceGridArgs.Response>(GetNextRaceGridArgs.Command, new GetNextRaceGridArgs
            {
                EventId = eventId
            });
        }

        /// <summary>
        /// The route depends on includeArchived. GetRaceClasses(false) goes through CachedQuery
        /// with IncludeArchived false and forceReload fixed at false, and callers have no way to
        /// force a reload. GetRaceClasses(true) always goes through Query with IncludeArchived
        /// true.
        /// </summary>
        public Task<GetRaceClassesArgs.Response> GetRaceClasses(bool includeArchived)
        {
            return !includeArchived
                ? CachedQuery<GetRaceClassesArgs, GetRaceClassesArgs.Response>(GetRaceClassesArgs.Command, new GetRaceClassesArgs { IncludeArchived = false }, false)
                : Query<GetRaceClassesArgs, GetRaceClassesArgs.Response>(GetRaceClassesArgs.Command, new GetRaceClassesArgs { IncludeArchived = true });
        }

        /// <summary>
        /// Unlike GetRaceClasses, both values of includeArchived go through plain Query; the flag
        /// is simply copied into the request.
        /// </summary>
        public Task<GetChampionshipsArgs.Response> GetChampionships(bool includeArchived)
        {
            return Query<GetChampionshipsArgs, GetChampionshipsArgs.Response>(GetChampionshipsArgs.Command, new GetChampionshipsArgs
            {
                IncludeArchived = includeArchived
            });
        }

        public Task<GetCompetitorGroupsArgs.Response> GetCompetitorGroups(int eventId)
        {
            return Query<GetCompetitorGroupsArgs, GetCompetitorGroupsArgs.Response>(GetCompetitorGroupsArgs.Command, new GetCompetitorGroupsArgs
            {
                EventId = eventId
            });
        }

        public Task<GetHeatGroupsArgs.Response> GetHeatGroups(int eventId)
        {
            return Query<GetHeatGroupsArgs, GetHeatGroupsArgs.Response>(GetHeatGroupsArgs.Command, new GetHeatGroupsArgs
            {
                EventId = eventId
            });
        }

        public Task<GetRaceClassArgs.Response> GetRaceClass(int raceClassId)
        {
            return Query<GetRaceClassArgs, GetRaceClassArgs.Response>(GetRaceClassArgs.Command, new GetRaceClassArgs
            {
                RaceClassId = raceClassId
            });
        }

        /// <summary>
        /// classFilter is passed as given, null included. forceRecalculate is sent as
        /// ForceRecalculate alongside the session id in the same request.
        /// </summary>
        public Task<GetSessionResultArgs.Response> GetSessionResult(int sessionId, ClassFilterInfo[] classFilter, bool forceRecalculate)
        {
            return Query<GetSessionResultArgs, GetSessionResultArgs.Response>(GetSessionResultArgs.Command, new GetSessionResultArgs
            {
                SessionId = sessionId,
                ClassFilter = classFilter,
                ForceRecalculate = forceRecalculate
            });
        }

        /// <summary>
        /// Same nullable-event pattern as GetNextRaceGrid: omitting eventId sends EventId as null.
        /// </summary>
        public Task<GetPreviousResultArgs.Response> GetPreviousResult(int? eventId = null)
        {
            return Query<GetPreviousResultArgs, GetPreviousResultArgs.Response>(GetPreviousResultArgs.Command, new GetPreviousResultArgs
            {
                EventId = eventId
            });
        }
    
        /// <summary>
        /// amended is copied into Amended unchanged; the method adds no other fields beyond the
        /// session id.
        /// </summary>
        public Task<RecalculateResultArgs.Response> RecalculateResult(int sessionId, bool amended)
        {
            return Query<RecalculateResultArgs, RecalculateResultArgs.Response>(RecalculateResultArgs.Command, new RecalculateResultArgs
            {
                SessionId = sessionId,
                Amended = amended
            });
        }

        /// <summary>
        /// Reuses the GridOption enum for bestLapOption, sent as BestLapOption, where null means no
        /// option was given. forceRecalculate and confirm are two separate flags sent together, so
        /// positional callers must keep their order.
        /// </summary>
        public Task<CalculateMergeResultArgs.Response> CalculateMergeResult(int eventId, int mergeId, bool forceRecalculate, bool confirm, GridOption? bestLapOption)
        {
            return Query<CalculateMergeResultArgs, CalculateMergeResultArgs.Response>(CalculateMergeResultArgs.Command, new CalculateMergeResultArgs
            {
                EventId = eventId,
                MergeId = mergeId,
                ForceRecalculate = forceRecalculate,
                Confirm = confirm,
                BestLapOption = bestLapOption
            });
        }

        /// <summary>
        /// The only input is the team flag. Unlike most requests here, it carries no event or
        /// session id.
        /// </summary>
        public Task<GetMergeLeaderboardArgs.Response> GetMergeLeaderboard(bool team)
        {
            return Query<GetMergeLeaderboardArgs, GetMergeLeaderboardArgs.Response>(GetMergeLeaderboardArgs.Command, new GetMergeLeaderboardArgs
            {
                Team = team
            });
        }
        
        #endregion
    }
}
