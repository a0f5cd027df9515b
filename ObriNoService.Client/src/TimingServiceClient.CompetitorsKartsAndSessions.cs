/*
 * Exposes competitor, kart, transponder, photocell, heat-grid, championship and session operations
 * of TimingServiceClient as task-returning methods. Every method here copies its parameters into a
 * new Args object and passes it, along with that Args type's Command value, to the shared Query
 * helper, returning Query's Task of the matching Response type unchanged. These methods keep no
 * state of their own and neither await nor inspect the result, so any order between calls is up to
 * the caller. Parameter names often differ from the Args property they fill. Some calls identify a
 * driver by event competitor id and others by race competitor id, so the two must not be mixed up.
 */
using System;
using System.Threading.Tasks;
using ObriNo.Core.Model;
using ObriNoService.Contracts;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Client {
    public partial class TimingServiceClient : ITimingServiceClient, IDisposable {
        /// <summary>
        /// The nullable adjusted values are copied as they are, so a null reaches the Args
        /// unchanged. The four Must/Ineligible flags are plain bools and are always sent with a
        /// definite true or false. Both ineligibility flags sit next to each other with the same
        /// type, so swapping ineligibleForChampPoints and ineligibleForHeatPoints by position
        /// compiles silently; named arguments avoid that.
        /// </summary>
        public Task<ApplyResultAdjustmentArgs.Response> ApplyResultAdjustment(int sessionId, int raceCompetitorId, short? adjustedPosition, short? adjustedLaps, TimeStamp? adjustedRaceTime, TimeStamp? adjustedBestLapTime, TimeStamp? adjustedSecondBestLapTime, double? adjustedHeatPoints, double? adjustedChampPoints, bool mustCountHeatPoints, bool mustCountChampPoints, bool ineligibleForChampPoints, bool ineligibleForHeatPoints, bool? adjustedStarter, bool? adjustedFinisher) => 
            Query<ApplyResultAdjustmentArgs, ApplyResultAdjustmentArgs.Response>(ApplyResultAdjustmentArgs.Command, new ApplyResultAdjustmentArgs {
                SessionId = sessionId,
                RaceCompetitorId = raceCompetitorId,
                AdjustedPosition = adjustedPosition,
                AdjustedLaps = adjustedLaps,
                AdjustedRaceTime = adjustedRaceTime,
                AdjustedBestLapTime = adjustedBestLapTime,
                AdjustedSecondBestLapTime = adjustedSecondBestLapTime,
                AdjustedHeatPoints = adjustedHeatPoints,
                AdjustedChampPoints = adjustedChampPoints,
                MustCountHeatPoints = mustCountHeatPoints,
                MustCountChampPoints = mustCountChampPoints,
                IneligibleForChampPoints = ineligibleForChampPoints,
                IneligibleForHeatPoints = ineligibleForHeatPoints,
                AdjustedStarter = adjustedStarter,
                AdjustedFinisher = adjustedFinisher
            });

        /// <summary>
        /// Only eventId, raceClassId and name are required; every other parameter is optional, and
        /// most default to null. nationality is the exception: it defaults to an empty string, so
        /// CountryCode is set to "" rather than null when the caller leaves it out. The signature
        /// order differs from the initializer order (for example, competitorId comes late in the
        /// signature), so positional callers must follow the signature. Several renames happen
        /// here: name becomes CompetitorName, number becomes CompetitorNumber, and regOrder becomes
        /// RegistrationOrder.
        /// </summary>
        public Task<AddCompetitorArgs.Response> AddCompetitor(int eventId, int raceClassId, string name, int? eventCompetitorId = null, int? sessionId = null, int? kartId = null, string number = null, string subClass = null, int? personalTx = null, int? hireTx = null, int? competitorId = null, bool? isNovice = null, string teamName = null, string chassis = null, string engine = null, bool? isMember = null, bool? isLateEntry = null, short? regOrder = null, int? groupId = null, string licenseNumber = null, string externalId = null, bool? isRacing = null, DateTime? membershipStartDate = null, string[] teamDrivers = null, bool? ineligibleForChampPoints = null, bool? ineligibleForHeatPoints = null, string nationality = "", AdditionalTransponderInfo[] additionalTransponders = null, string resultsNickname = null, bool? hideOnResults = null, bool? eligableForBonusPoints = null, string thirdPartyId = null) =>
            Query<AddCompetitorArgs, AddCompetitorArgs.Response>(AddCompetitorArgs.Command, new AddCompetitorArgs {
                EventId = eventId,
                RaceClassId = raceClassId,
                CompetitorId = competitorId,
                EventCompetitorId = eventCompetitorId,
                CompetitorName = name,
                HideOnResults = hideOnResults,
                ResultsNickname = resultsNickname,
                CompetitorNumber = number,
                SubClass = subClass,
                SessionId = sessionId,
                PersonalTx = personalTx,
                HireTx = hireTx,
                KartId = kartId,
                IsNovice = isNovice,
                TeamName = teamName,
                Chassis = chassis,
                Engine = engine,
                IsMember = isMember,
                IsLateEntry = isLateEntry,
                RegistrationOrder = regOrder,
                GroupId = groupId,
                LicenseNumber = licenseNumber,
                ExternalId = externalId,
                IsRacing = isRacing,
                MembershipStartDate = membershipStartDate,
                TeamDrivers = teamDrivers,
                IneligibleForChampPoints = ineligibleForChampPoints,
                IneligibleForHeatPoints = ineligibleForHeatPoints,
                EligableForBonusPoints = eligableForBonusPoints,
                CountryCode = nationality,
                AdditionalTransponders = additionalTransponders,
                ThirdPartyId = thirdPartyId
            });

        /// <summary>
        /// Adds a batch of existing event competitors to one session in a single call, keyed by
        /// event competitor ids rather than race competitor ids. The array is passed by reference
        /// as given, with no null or duplicate checks on this side.
        /// </summary>
        public Task<AddCompetitorsToSessionArgs.Response> AddCompetitorsToSession(int eventId, int sessionId, int[] eventCompetitorIds) =>
            Query<AddCompetitorsToSessionArgs, AddCompetitorsToSessionArgs.Response>(AddCompetitorsToSessionArgs.Command,
                new AddCompetitorsToSessionArgs {
                    EventId = eventId,
                    SessionId = sessionId,
                    EventCompetitorIds = eventCompetitorIds
                });

        /// <summary>
        /// The source session comes before the target here, while CopyKartAssignments takes the
        /// target first. Both ids are ints, so a reversed pair still compiles.
        /// </summary>
        public Task<CopyCompetitorsFromSessionArgs.Response> CopyCompetitorsFromSession(int eventId, int sourceSessionId, int targetSessionId) =>
            Query<CopyCompetitorsFromSessionArgs, CopyCompetitorsFromSessionArgs.Response>(CopyCompetitorsFromSessionArgs.Command,
                new CopyCompetitorsFromSessionArgs {
                    EventId = eventId,
                    SourceSessionId = sourceSessionId,
                    TargetSessionId = targetSessionId
                });

        /// <summary>
        /// Mirrors AddCompetitor's optional fields but carries no RaceClassId, SessionId, KartId or
        /// CompetitorId. The competitor is identified by eventCompetitorId, with raceCompetitorId
        /// as an optional extra. The new-prefixed parameters map to unprefixed properties (for
        /// example, newName becomes CompetitorName and newPersonalTx becomes PersonalTx).
        /// nationality again defaults to "", so CountryCode is never null unless the caller passes
        /// null explicitly. When adding a field, keep this mapping and AddCompetitor's in step.
        /// </summary>
        public Task<UpdateCompetitorArgs.Response> UpdateCompetitor(int eventId, int eventCompetitorId, string newName, int? raceCompetitorId = null, string newNumber = null, string newSubClass = null, int? newPersonalTx = null, int? newHireTx = null, bool? isRacing = null, bool? isNovice = null, string teamName = null, string chassis = null, string engine = null, bool? isMember = null, bool? isLateEntry = null, short? regOrder = null, int? groupId = null, string licenseNumber = null, string externalId = null,
            DateTime? membershipStartDate = null, string[] teamDrivers = null, bool? ineligibleForChampPoints = null, bool? ineligibleForHeatPoints = null, string nationality = "", AdditionalTransponderInfo[] additionalTransponders = null, string resultsNickname = null, bool? hideOnResults = null, bool? eligableForBonusPoints = null, string thirdPartyId = null) =>
            Query<UpdateCompetitorArgs, UpdateCompetitorArgs.Response>(UpdateCompetitorArgs.Command,
                new UpdateCompetitorArgs {
                    EventId = eventId,
                    EventCompetitorId = eventCompetitorId,
                    IsRacing = isRacing,
                    RaceCompetitorId = raceCompetitorId,
                    CompetitorName = newName,
                    CompetitorNumber = newNumber,
                    HideOnResults = hideOnResults,
                    ResultsNickname = resultsNickname,
                    SubClass = newSubClass,
                    PersonalTx = newPersonalTx,
                    HireTx = newHireTx,
                    IsNovice = isNovice,
                    TeamName = teamName,
                    Chassis = chassis,
                    Engine = engine,
                    IsMember = isMember,
                    IsLateEntry = isLateEntry,
                    RegistrationOrder = regOrder,
                    GroupId = groupId,
                    LicenseNumber = licenseNumber,
                    ExternalId = externalId,
                    MembershipStartDate = membershipStartDate,
                    TeamDrivers = teamDrivers,
                    IneligibleForChampPoints = ineligibleForChampPoints,
                    IneligibleForHeatPoints = ineligibleForHeatPoints,
                    EligableForBonusPoints = eligableForBonusPoints,
                    CountryCode = nationality,
                    AdditionalTransponders = additionalTransponders,
                    ThirdPartyId = thirdPartyId
                });

        /// <summary>
        /// Takes a competitor id alone, with no event or session scope.
        /// </summary>
        public Task<DeleteCompetitorArgs.Response> DeleteCompetitor(int competitorId) =>
            Query<DeleteCompetitorArgs, DeleteCompetitorArgs.Response>(DeleteCompetitorArgs.Command, new DeleteCompetitorArgs { CompetitorId = competitorId });

        /// <summary>
        /// Sets a free-text qualification string on one race competitor; the string is passed
        /// through without validation.
        /// </summary>
        public Task<UpdateQualificationArgs.Response> UpdateQualification(int raceCompetitorId, string qualification) =>
            Query<UpdateQualificationArgs, UpdateQualificationArgs.Response>(UpdateQualificationArgs.Command,
                new UpdateQualificationArgs {
                    RaceCompetitorId = raceCompetitorId,
                    Qualification = qualification
                });

        /// <summary>
        /// Needs both the session and the race competitor.
        /// </summary>
        public Task<RemoveCompetitorFromGridArgs.Response> RemoveCompetitorFromGrid(int sessionId, int raceCompetitorId) =>
            Query<RemoveCompetitorFromGridArgs, RemoveCompetitorFromGridArgs.Response>(RemoveCompetitorFromGridArgs.Command,
                new RemoveCompetitorFromGridArgs {
                    SessionId = sessionId,
                    RaceCompetitorId = raceCompetitorId
                });

        /// <summary>
        /// Sends both point flags together, so the caller must supply the current value of the flag
        /// it is not changing. Here they are named NoChampPoints and NoHeatPoints, while the
        /// result-adjustment and competitor calls use Ineligible names.
        /// </summary>
        public Task<SetNoChampPointsArgs.Response> SetNoChampPoints(int raceCompetitorId, bool noChampPoints, bool noHeatPoints) =>
            Query<SetNoChampPointsArgs, SetNoChampPointsArgs.Response>(SetNoChampPointsArgs.Command,
                new SetNoChampPointsArgs {
                    RaceCompetitorId = raceCompetitorId,
                    NoChampPoints = noChampPoints,
                    NoHeatPoints = noHeatPoints
                });

        /// <summary>
        /// Takes the event and its competitor groups and returns the grid settings response; no
        /// settings are sent in this request.
        /// </summary>
        public Task<GetHeatGridSettingsArgs.Response> GetHeatGridSettings(int eventId, CompetitorGroupInfo[] groups) =>
            Query<GetHeatGridSettingsArgs, GetHeatGridSettingsArgs.Response>(GetHeatGridSettingsArgs.Command, new GetHeatGridSettingsArgs {
                EventId = eventId,
                Groups = groups
            });

        /// <summary>
        /// Takes the same groups as GetHeatGridSettings plus a RandomHeatGridSettings value that
        /// controls the random generation.
        /// </summary>
        public Task<GenerateRandomHeatGridsArgs.Response> GenerateRandomHeatGrids(int eventId, CompetitorGroupInfo[] groups, RandomHeatGridSettings settings) =>
            Query<GenerateRandomHeatGridsArgs, GenerateRandomHeatGridsArgs.Response>(GenerateRandomHeatGridsArgs.Command, new GenerateRandomHeatGridsArgs {
                EventId = eventId,
                Groups = groups,
                Settings = settings
            });

        /// <summary>
        /// Takes the same groups and settings types as GenerateRandomHeatGrids plus a HeatGridInfo
        /// array. The grid parameter is stored in the SessionGrids property, so searches for a Grid
        /// property will not find it.
        /// </summary>
        public Task<CreateOrUpdateHeatGridsArgs.Response> CreateOrUpdateHeatGrids(int eventId, CompetitorGroupInfo[] groups, RandomHeatGridSettings settings, HeatGridInfo[] grid) =>
            Query<CreateOrUpdateHeatGridsArgs, CreateOrUpdateHeatGridsArgs.Response>(CreateOrUpdateHeatGridsArgs.Command,
                new CreateOrUpdateHeatGridsArgs {
                    EventId = eventId,
                    Groups = groups,
                    Settings = settings,
                    SessionGrids = grid,
                });

        /// <summary>
        /// Has the same request shape as GetHeatGridSettings, with only the command differing.
        /// </summary>
        public Task<GenerateHeatGridsArgs.Response> GenerateHeatGrids(int eventId, CompetitorGroupInfo[] groups) =>
            Query<GenerateHeatGridsArgs, GenerateHeatGridsArgs.Response>(GenerateHeatGridsArgs.Command, new GenerateHeatGridsArgs {
                EventId = eventId,
                Groups = groups
            });

        /// <summary>
        /// raceClassId comes last in the signature but is sent alongside the event id and the group
        /// array.
        /// </summary>
        public Task<UpdateCompetitorGroupsArgs.Response> UpdateCompetitorGroups(int eventId, CompetitorGroupInfo[] competitorGroups, int raceClassId) =>
            Query<UpdateCompetitorGroupsArgs, UpdateCompetitorGroupsArgs.Response>(UpdateCompetitorGroupsArgs.Command,
                new UpdateCompetitorGroupsArgs { EventId = eventId, CompetitorGroups = competitorGroups, RaceClassId = raceClassId });

        /// <summary>
        /// The two competitor ids share a type, so passing them in the wrong order silently swaps
        /// which record is kept and which is removed. idOfCompetitorToBeRemoved fills
        /// IdOfCompetitorToRemove.
        /// </summary>
        public Task<MergeCompetitorArgs.Response> MergeCompetitor(int championshipId, int idOfCompetitorToKeep, int idOfCompetitorToBeRemoved) =>
            Query<MergeCompetitorArgs, MergeCompetitorArgs.Response>(MergeCompetitorArgs.Command, new MergeCompetitorArgs {
                ChampionshipId = championshipId,
                IdOfCompetitorToKeep = idOfCompetitorToKeep,
                IdOfCompetitorToRemove = idOfCompetitorToBeRemoved
            });

        /// <summary>
        /// A read-only lookup keyed by championship id alone.
        /// </summary>
        public Task<GetChampionshipCompetitorsArgs.Response> GetChampionshipCompetitors(int championshipId) =>
            Query<GetChampionshipCompetitorsArgs, GetChampionshipCompetitorsArgs.Response>(GetChampionshipCompetitorsArgs.Command, new GetChampionshipCompetitorsArgs {
                ChampionshipId = championshipId
            });

        /// <summary>
        /// fromChampionshipId and toChampionshipId are both ints; their order decides the direction
        /// of the switch.
        /// </summary>
        public Task<SwitchChampionshipArgs.Response> SwitchChampionship(int eventId, int fromChampionshipId, int toChampionshipId) =>
            Query<SwitchChampionshipArgs, SwitchChampionshipArgs.Response>(SwitchChampionshipArgs.Command,
                new SwitchChampionshipArgs { 
                    EventId = eventId,
                    FromChampionshipId = fromChampionshipId,
                    ToChampionshipId = toChampionshipId
                });

        /// <summary>
        /// The adjustment is a double sent for one event competitor; its sign and scale are passed
        /// through unchanged.
        /// </summary>
        public Task<ApplyLeaderboardAdjustmentArgs.Response> ApplyLeaderboardAdjustment(int eventId, int eventCompetitorId, double adjustment) =>
            Query<ApplyLeaderboardAdjustmentArgs, ApplyLeaderboardAdjustmentArgs.Response>(ApplyLeaderboardAdjustmentArgs.Command,
                new ApplyLeaderboardAdjustmentArgs {
                    EventId = eventId,
                    EventCompetitorId = eventCompetitorId,
                    Adjustment = adjustment
                });

        /// <summary>
        /// The kart is identified by id. unassignExistingPassings is a required bool, so every call
        /// states explicitly what happens to passings already recorded.
        /// </summary>
        public Task<AssignKartArgs.Response> AssignKart(int sessionId, int raceCompetitorId, int kartId, bool unassignExistingPassings) =>
            Query<AssignKartArgs, AssignKartArgs.Response>(AssignKartArgs.Command,
                new AssignKartArgs {
                    SessionId = sessionId,
                    RaceCompetitorId = raceCompetitorId,
                    KartId = kartId,
                    UnassignExistingPassings = unassignExistingPassings
                });

        /// <summary>
        /// Unlike AssignKart, the kart is given by its number as a string, and no flag for existing
        /// passings is sent.
        /// </summary>
        public Task<AssignKartFromTxMapArgs.Response> AssignKartFromTxMap(int sessionId, int raceCompetitorId, string kartNumber) =>
            Query<AssignKartFromTxMapArgs, AssignKartFromTxMapArgs.Response>(AssignKartFromTxMapArgs.Command,
                new AssignKartFromTxMapArgs {
                    SessionId = sessionId,
                    RaceCompetitorId = raceCompetitorId,
                    KartNumber = kartNumber
                });

        /// <summary>
        /// Clears karts for the listed race competitors in one session; the event id is sent as
        /// well.
        /// </summary>
        public Task<ClearAllocatedKartsArgs.Response> ClearAllocatedKarts(int eventId, int sessionId, int[] raceCompetitorIds) =>
            Query<ClearAllocatedKartsArgs, ClearAllocatedKartsArgs.Response>(ClearAllocatedKartsArgs.Command,
                new ClearAllocatedKartsArgs { EventId = eventId, SessionId = sessionId, RaceCompetitorIds = raceCompetitorIds});

        /// <summary>
        /// sessionId is the target and fromSessionId is the source, the reverse of
        /// CopyCompetitorsFromSession's parameter order. useTxMap fills UseTransponderMap.
        /// </summary>
        public Task<CopyKartAssignmentsArgs.Response> CopyKartAssignments(int sessionId, int fromSessionId, bool useTxMap) =>
            Query<CopyKartAssignmentsArgs, CopyKartAssignmentsArgs.Response>(CopyKartAssignmentsArgs.Command, new CopyKartAssignmentsArgs {
                SessionId = sessionId, FromSessionId = fromSessionId, UseTransponderMap = useTxMap
            });

        /// <summary>
        /// Keyed by event competitor id, while UnassignTransponder uses a race competitor id. tx
        /// becomes Transponder, and useForRestOfevent is copied into the property of the same
        /// spelling.
        /// </summary>
        public Task<AssignTransponderArgs.Response> AssignTransponder(int sessionId, int eventCompetitorId, int tx, bool useForRestOfevent) =>
            Query<AssignTransponderArgs, AssignTransponderArgs.Response>(AssignTransponderArgs.Command,
                new AssignTransponderArgs {
                    SessionId = sessionId,
                    EventCompetitorId = eventCompetitorId,
                    Transponder = tx,
                    UseForRestOfevent = useForRestOfevent
                });

        /// <summary>
        /// The photocell input is identified by a long auxInputId, while the other ids here are
        /// ints; it is tied to a race competitor within the session.
        /// </summary>
        public Task<AssignPhotocellPassingArgs.Response> AssignPhotocellPassing(int sessionId, long auxInputId, int raceCompetitorId) =>
            Query<AssignPhotocellPassingArgs, AssignPhotocellPassingArgs.Response>(AssignPhotocellPassingArgs.Command,
                new AssignPhotocellPassingArgs {
                    SessionId = sessionId,
                    AuxInputId = auxInputId,
                    RaceCompetitorId = raceCompetitorId,
                });

        /// <summary>
        /// Uses PhotocellPassingArgs and its Command rather than an Args type named after the
        /// method. Searches by method name will not find the request type.
        /// </summary>
        public Task<PhotocellPassingArgs.Response> DiscardPhotocellPassing(int sessionId, long auxInputId) =>
            Query<PhotocellPassingArgs, PhotocellPassingArgs.Response>(PhotocellPassingArgs.Command,
                new PhotocellPassingArgs {
                    SessionId = sessionId,
                    AuxInputId = auxInputId
                });


        /// <summary>
        /// Removes one transponder number from a race competitor in a session; transponderNumber
        /// fills Transponder.
        /// </summary>
        public Task<UnassignTransponderArgs.Response> UnassignTransponder(int sessionId, int raceCompetitorId, int transponderNumber) =>
            Query<UnassignTransponderArgs, UnassignTransponderArgs.Response>(UnassignTransponderArgs.Command,
                new UnassignTransponderArgs {
                    SessionId = sessionId,
                    RaceCompetitorId = raceCompetitorId,
                    Transponder = transponderNumber
                });

        /// <summary>
        /// unassignLaps is required, so each call states explicitly whether laps go along with the
        /// kart.
        /// </summary>
        public Task<UnassignKartArgs.Response> UnassignKart(int sessionId, int raceCompetitorId, bool unassignLaps) =>
            Query<UnassignKartArgs, UnassignKartArgs.Response>(UnassignKartArgs.Command, new UnassignKartArgs {
                    SessionId = sessionId,
                    RaceCompetitorId = raceCompetitorId,
                    UnassignLaps = unassignLaps
                });

        /// <summary>
        /// Ignores a transponder number for one session only; no competitor is involved.
        /// </summary>
        public Task<IgnoreTransponderArgs.Response> IgnoreTransponder(int sessionId, int tx) =>
            Query<IgnoreTransponderArgs, IgnoreTransponderArgs.Response>(IgnoreTransponderArgs.Command,
                new IgnoreTransponderArgs {
                    SessionId = sessionId,
                    Transponder = tx,
                });
            
        /// <summary>
        /// The kart-id counterpart of IgnoreTransponder, scoped to one session.
        /// </summary>
        public Task<IgnoreKartArgs.Response> IgnoreKart(int sessionId, int kartId) =>
            Query<IgnoreKartArgs, IgnoreKartArgs.Response>(IgnoreKartArgs.Command, 
                new IgnoreKartArgs {
                    SessionId = sessionId,
                    KartId = kartId
                });


        /// <summary>
        /// duration is a string, while startTime is a DateTime. copyCompetitors fills the property
        /// spelled CopyCopmetitors, and copyKartAssignment fills CopyKartAssignment.
        /// </summary>
        public Task<CopySessionArgs.Response> CopySession(int eventId, int idOfSessionToCopy, string sessionName, DateTime startTime, string duration, bool copyCompetitors, bool copyKartAssignment) =>
            Query<CopySessionArgs, CopySessionArgs.Response>(CopySessionArgs.Command, new CopySessionArgs {
                EventId = eventId,
                IdOfSessionToCopy = idOfSessionToCopy,
                SessionName = sessionName,
                StartTime = startTime,
                Duration = duration,
                CopyCopmetitors = copyCompetitors,
                CopyKartAssignment = copyKartAssignment
            });

        /// <summary>
        /// Reads every field from data while building the Args, so a null data throws
        /// NullReferenceException before Query is reached. Several names change on the way:
        /// ScheduledStartTime becomes StartTime, GridsToPrint becomes NumGridsToPrint,
        /// ResultsToPrint becomes NumResultsToPrint, and CompetitorResultsToPrint becomes
        /// NumCompetitorResultsToPrint. The same field mapping appears in UpdateSession, so a new
        /// UpdateSessionParams field must be added to both or one call will drop it.
        /// </summary>
        public Task<AddSessionArgs.Response> AddSession(int eventId, UpdateSessionParams data) =>
            Query<AddSessionArgs, AddSessionArgs.Response>(AddSessionArgs.Command, new AddSessionArgs {
                EventId = eventId,
                SessionName = data.SessionName,
                StartTime = data.ScheduledStartTime,
                Duration = data.Duration,
                TrackId = data.TrackId,
                SessionTypeId = data.SessionTypeId,
                PointSchemeIds = data.PointSchemeIds,
                NumGridsToPrint = data.GridsToPrint,
                NumResultsToPrint = data.ResultsToPrint,
                NumCompetitorResultsToPrint = data.CompetitorResultsToPrint,
                IntermediateResultInterval = data.IntermediateResultInterval,
                ChampRound = data.ChampRound,
                ChampPointSchemeIds = data.ChampPointSchemeIds,
                SplitHeatPointsByClass = data.SplitHeatPointsByClass,
                SplitChampPointsByClass = data.SplitChampPointsByClass,
                GroupIds = data.GroupIds,
                PublishResults = data.PublishResults,
                GridTypeInfo = data.GridTypeInfo,
                SplitGridByClass = data.SplitGridByClass,
                SplitGridBySubClass = data.SplitGridBySubClass,
                ExpectAllInGroups = data.ExpectAllInGroups,
                AutoAssignTx = data.AutoAssignTx,
                MergeId = data.MergeId,
                ChampionshipSessionType = data.ChampionshipSessionType,
                QualifyingGroups = data.QualifyingGroups,
                FirstTimedLapNumber = data.FirstTimedLapNumber,
                SyncGridsWithSessionId = data.SyncGridsWithSessionId,
                SyncKartAssignmentsWithSessionId = data.SyncKartAssignmentsWithSessionId,
                HideUnknownTxpOnResult = data.HideUnknownTxpOnResult,
                SeparateResultByClass = data.SeparateResultByClass,
                NumberOfLapsToCountForAverageLapTime = data.NumberOfLapsToCountForAverageLapTime,
                ResultTiebreak1Id = data.ResultTiebreak1Id,
                ResultTiebreak2Id = data.ResultTiebreak2Id,
                ResultTiebreak3Id = data.ResultTiebreak3Id
            });

        /// <summary>
        /// Copies the same UpdateSessionParams fields as AddSession, but is keyed by sessionId
        /// instead of eventId. A null data throws before Query is called.
        /// </summary>
        public Task<UpdateSessionArgs.Response> UpdateSession(int sessionId, UpdateSessionParams data) =>
            Query<UpdateSessionArgs, UpdateSessionArgs.Response>(UpdateSessionArgs.Command, new UpdateSessionArgs {
                SessionId = sessionId,
                SessionName = data.SessionName,
                StartTime = data.ScheduledStartTime,
                Duration = data.Duration,
                TrackId = data.TrackId,
                SessionTypeId = data.SessionTypeId,
                PointSchemeIds = data.PointSchemeIds,
                NumGridsToPrint = data.GridsToPrint,
                NumResultsToPrint = data.ResultsToPrint,
                NumCompetitorResultsToPrint = data.CompetitorResultsToPrint,
                IntermediateResultInterval = data.IntermediateResultInterval,
                ChampRound = data.ChampRound,
                ChampPointSchemeIds = data.ChampPointSchemeIds,
                SplitHeatPointsByClass = data.SplitHeatPointsByClass,
                SplitChampPointsByClass = data.SplitChampPointsByClass,
                GroupIds = data.GroupIds,
                PublishResults = data.PublishResults,
                GridTypeInfo = data.GridTypeInfo,
                SplitGridByClass = data.SplitGridByClass,
                SplitGridBySubClass = data.SplitGridBySubClass,
                ExpectAllInGroups = data.ExpectAllInGroups,
                AutoAssignTx = data.AutoAssignTx,
                MergeId = data.MergeId,
                QualifyingGroups = data.QualifyingGroups,
                ChampionshipSessionType = data.ChampionshipSessionType,
                FirstTimedLapNumber = data.FirstTimedLapNumber,
                SyncGridsWithSessionId = data.SyncGridsWithSessionId,
                SyncKartAssignmentsWithSessionId = data.SyncKartAssignmentsWithSessionId,
                HideUnknownTxpOnResult = data.HideUnknownTxpOnResult,
                SeparateResultByClass = data.SeparateResultByClass,
                NumberOfLapsToCountForAverageLapTime = data.NumberOfLapsToCountForAverageLapTime,
                ResultTiebreak1Id = data.ResultTiebreak1Id,
                ResultTiebreak2Id = data.ResultTiebreak2Id,
                ResultTiebreak3Id = data.ResultTiebreak3Id
            });

        /// <summary>
        /// Sends both the event and the session id, although the parameters are listed event first.
        /// </summary>
        public Task<DeleteSessionArgs.Response> DeleteSession(int eventId, int sessionId) =>
            Query<DeleteSessionArgs, DeleteSessionArgs.Response>(DeleteSessionArgs.Command, new DeleteSessionArgs {
                SessionId = sessionId,
                EventId = eventId
            });
    }
}
