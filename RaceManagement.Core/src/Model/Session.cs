/*
 * Holds one session's configuration, its grid of race competitors, its links to qualifying
 * sessions and merges, and its investigatory state, and turns timing input into results. Passings,
 * photocell aux inputs, start and finish marks and status changes are handed to a lazily built
 * SessionCompetitorLaps, which is seeded from PassingCollection and AuxInputs and rebuilt when
 * PassingCollection is replaced. Results come from SessionType.CalculateCurrentResult and are
 * turned into ConfirmedResult rows by GetTemporaryResult. ApplyAdjustmentsAndPenalties then sorts
 * them, applies manual positions, penalties and points, and fills gaps. UpdateConfirmedResult
 * stores the rows, hashes them to decide whether a new version is issued, and signals
 * ResultChanged. Grid positions are renumbered whenever competitors are added or removed; removed
 * competitors stay in the list, flagged Removed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using ObriNo.Core;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Model;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model.Grids;
using RaceManagement.Core.Model.Maintenance;
using RaceManagement.Core.Model.Penalties;
using RaceManagement.Core.Model.SessionTypes;
using RaceManagement.Core.Model.Tiebreaks;

namespace RaceManagement.Core.Model
{
    public class Session : IEntity
    {
        private ICollection<CompetitorGroup> _groups;
        private ICollection<Session> _qualifyingSessions;
        private ICollection<Merge> _qualifyingMerges;
        private IList<RaceCompetitor> _raceCompetitors;
        /// <summary>
        /// Latest computed standings from SessionType.CalculateCurrentResult.
        /// CalculateCurrentResult overwrites it and GetCurrentResult reads it, both under
        /// _currentResultLock. GetTemporaryResult reads it straight after its own recalculation.
        /// </summary>
        private IList<CompetitorInfo> _currentResult;
        /// <summary>
        /// Built on first access to Value from the session, PassingCollection and AuxInputs. Most
        /// timing methods force it into existence. ReloadLaps and SetRaceStartTime check
        /// IsValueCreated first, so neither of them builds it.
        /// </summary>
        private readonly Lazy<SessionCompetitorLaps> _lapsBycompetitor;
        private readonly IList<KartAssignmentHistory> _kartAssignmentHistory;
        /// <summary>
        /// Penalties issued against this session. The public Penalties property adds synthesized
        /// meeting exclusions on top of these.
        /// </summary>
        private readonly IList<PenaltyBase> _penalties;
        /// <summary>
        /// Backing store for MergeQualifyingGroups as one comma-joined string; empty when no groups
        /// are set.
        /// </summary>
        private string _mergeQualifyingGroups;
        private IList<AuxInput> _auxInputs;
        private PassingCollection _passingCollection;
        private TimeStamp? _raceStartTimestamp;
        /// <summary>
        /// Receives a null value at the end of every UpdateConfirmedResult, so subscribers learn
        /// that ConfirmedResults was rewritten but get no payload.
        /// </summary>
        private readonly Subject<object> _resultChanged = new Subject<object>();
        private readonly object _currentResultLock = new object();
        /// <summary>
        /// Cache for MaxPrecision. It is replaced with a fresh Lazy by ResetMaxPrecision whenever
        /// the group set changes, so the value is recomputed on the next read.
        /// </summary>
        private Lazy<TimeStamp.Precision> _maxPrecision;
        private Session _repechage;


        public Session()
        {
            TimingUuid = Guid.NewGuid(); // assign an ID even if not yet saved to db as we need to be able to match up transient laps from time to time
            Status = RaceStatus.NotStarted;
            _raceCompetitors = new List<RaceCompetitor>();
            _groups = new List<CompetitorGroup>();
            _qualifyingSessions = new List<Session>();
            _qualifyingMerges = new List<Merge>();
            _kartAssignmentHistory = new List<KartAssignmentHistory>();
            _penalties = new List<PenaltyBase>();
            // The Lazy is created before PassingCollection is assigned further down. Because
            // nothing has been built yet, the setter's ReloadLaps call does nothing, and the first
            // use of the laps reads the collection as it stands at that point.
            _lapsBycompetitor = new Lazy<SessionCompetitorLaps>(InitializeLaps);
            _auxInputs = new List<AuxInput>();
            PointSchemes = new List<SessionPointScheme>();
            PassingCollection = new PassingCollection();
            // Must run after _groups and _raceCompetitors exist, because CalculateMaxPrecision
            // reads both once the value is first requested.
            ResetMaxPrecision();
        }

        /// <summary>
        /// Re-seeds an already built lap set from the current passings and aux inputs. If the lap
        /// set has not been built, nothing happens here, because the lazy factory will read the
        /// current data when it runs.
        /// </summary>
        private void ReloadLaps()
        {
            if (_lapsBycompetitor.IsValueCreated)
            {
                _lapsBycompetitor.Value.Initialize(this, PassingCollection, AuxInputs);
            }
        }

        #region IEntity Members

        public virtual int Id { get; set; }

        public virtual Guid? TimingUuid { get; protected set; } // used to match passing/laps coming from timing

        public virtual string GridKey { get; set; }
        public virtual string GridTemplate { get; set; }

        public virtual int Number { get; set; }

        public virtual string Name { get; set; }

        public virtual string FullName
        {
            get { return FormatFullName(Name, RaceNumber); }
        }

        /// <summary>
        /// Adds a race prefix only when a race number is given, e.g. "Heat 2" with race number 3
        /// becomes "Race 3: Heat 2"; with no number the name is returned unchanged.
        /// </summary>
        public static string FormatFullName(string name, int? raceNumber)
        {
            if (!raceNumber.HasValue)
            {
                return name;
            }
            return string.Format("Race {0}: {1}", raceNumber, name);
        }


        public virtual TimeStamp? RaceStartTimestamp
        {
            get
            {
                return _raceStartTimestamp;
            }

            protected set
            {
                if (_raceStartTimestamp == value)
                {
                    return;
                }

                _raceStartTimestamp = value;
            }
        }

        public virtual bool SeparateResultByClass { get; set; }

        public virtual DateTime? RaceStartTime { get; protected set; }

        public virtual TimeStamp? GreenFlagTimestamp { get; protected set; }

        public virtual DateTime? GreenFlagTime { get; protected set; }

        public virtual TimeStamp? ChequeredFlagTimestamp { get; set; }

        public virtual DateTime? LastPrinted { get; set; }

        public virtual string Comment { get; set; }

        public virtual bool ResultAmended { get; set; }

        public virtual Event Event { get; set; }

        public virtual GridTypeBase GridType { get; set; }

        public virtual int ReverseTop { get; set; }
        public virtual bool IncludeDnfInReverseGrids { get; set; }
        public virtual bool IncludeDnsInReverseGrids { get; set; }
        public virtual bool IncludeDsqInReverseGrids { get; set; }

        public virtual GridTiebreakBase GridTiebreak { get; set; }

        /// <summary>
        /// Tiebreaks for equal results in this session, applied in order.
        /// </summary>
        public virtual GridTiebreakBase ResultTiebreak1 { get; set; }
        public virtual GridTiebreakBase ResultTiebreak2 { get; set; }
        public virtual GridTiebreakBase ResultTiebreak3 { get; set; }

        /// <summary>
        /// The order classes are put on a split grid, by class code; empty keeps the default order.
        /// </summary>
        public virtual List<string> GridClassOrder { get; set; } = new List<string>();

        public virtual GridOption GridOption { get; set; }

        public virtual IList<SessionPointScheme> PointSchemes { get; protected set; }

        /// <summary>
        /// Both point-scheme views are filters over PointSchemes, evaluated each time they are
        /// enumerated, so they reflect later additions to the list.
        /// </summary>
        public virtual IEnumerable<SessionPointScheme> HeatPoints => PointSchemes.Where(p => p.PointSchemeType == PointSchemeType.Heat);
        public virtual IEnumerable<SessionPointScheme> ChampPoints => PointSchemes.Where(p => p.PointSchemeType == PointSchemeType.Champ);
        public virtual bool SplitPointsByClass { get; set; }
        public virtual bool SplitGridPointsByClass { get; set; }


        public virtual bool PublishLiveResults { get; set; }

        public virtual bool ExpectAllInGroups { get; set; }

        public virtual bool AutoAssignTx { get; set; }

        public virtual int? NumberOfLapsToCountForAverageLapTime { get; set; }

        public virtual ICollection<Session> QualifyingSessions
        {
            get { return _qualifyingSessions; }
            protected set { _qualifyingSessions = value; }
        }

        public virtual ICollection<Merge> QualifyingMerges
        {
            get { return _qualifyingMerges; }
            protected set { _qualifyingMerges = value; }
        }

        /// <summary>
        /// Round-trips through the comma-joined backing string. Reading splits on commas and drops
        /// empty pieces; with a blank backing string it yields an empty sequence.
        /// </summary>
        public virtual IEnumerable<string> MergeQualifyingGroups
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(_mergeQualifyingGroups))
                {
                    return _mergeQualifyingGroups.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries); 
                }
                return Enumerable.Empty<string>();
            }
            set
            {
                // Null is stored as an empty string, and blank entries are dropped before joining,
                // e.g. ["A", " ", "B"] is stored as "A,B".
                _mergeQualifyingGroups = value == null ? string.Empty : string.Join(",", value.Where(x => !string.IsNullOrWhiteSpace(x)));
            }
        }

        public virtual bool AllCompetitorsQualify { get; set; }
        public virtual short? AutomaticQualifiers { get; set; }
        
        /// <summary>
        /// A session never stores itself as its own repechage. An unsaved session (Id 0) matches by
        /// Name, a saved one matches by Id, and a match is stored as null instead.
        /// </summary>
        public virtual Session Repechage
        {
            get { return _repechage; }
            set
            {
                //This is used with the copy method of flattening the session graph. Removes
                //an infinate loop / stack overflow
                if ((Id == 0 && value?.Name == Name) || (Id > 0 && value?.Id == Id))
                {
                    _repechage = null;
                    return;
                }
                _repechage = value;
            }
        }

        public virtual short? NumberToQualify { get; set; }
        public virtual short NumberToSkip { get; set; }

        public virtual string Tiebreak { get; set; }


        public virtual bool AutoConfirmResult { get; set; }
        public virtual short NumGridsToPrint { get; set; }
        public virtual short NumResultsToPrint { get; set; }
        public virtual short NumCompetitorResultsToPrint { get; set; }
        public virtual short IntermediateResultInterval { get; set; }
        public virtual short? ChampRound { get; set; }

        public virtual SessionDuration Duration { get; set; }

        public virtual DateTime? ScheduledStartTime { get; set; }
        public virtual bool SplitGridByClass { get; set; }
        public virtual bool SplitGridBySubClass { get; set; }

        public virtual int? SelectEveryNthDriver { get; set; }

        public virtual int? SelectOffset { get; set; }

        public virtual int? RaceNumber { get; set; }
        public virtual bool DisableWebResults { get; set; }
        public virtual ChampionshipSessionType ChampionshipSessionType { get; set; }


        public virtual int FirstTimedLapNumber { get; set; }

        public virtual bool HideUnknownTxpOnResult { get; set; }
        public virtual TimeStamp? MinLaptimeOverride { get; set; }

        /// <summary>
        /// Falls back to the track's minimum when no override is set, so Track must be assigned in
        /// that case.
        /// </summary>
        public virtual TimeStamp? MinimumLaptime => MinLaptimeOverride ?? this.Track.MinimumLaptime;
        public virtual Session SyncGridsWithSession { get; set; }
        public virtual Session SyncKartAssignmentsWithSession { get; set; }

        /// <summary>
        /// Prefers the championship session type's code and uses the session type's own code when
        /// the former is blank.
        /// </summary>
        public virtual string ChampionshipSessionTypeCode
            => !string.IsNullOrWhiteSpace(ChampionshipSessionType.Code()) ? ChampionshipSessionType.Code() : SessionType.Code;

        /// <summary>
        /// Works out how many competitors can be in the race. When everyone qualifies, the size
        /// comes from the qualifiers themselves. Otherwise it is AutomaticQualifiers plus
        /// NumberToQualify, with a missing value counting as zero.
        /// </summary>
        public virtual int MaxInRace
        {
            get
            {
                short count = 0;
                if (this.AllCompetitorsQualify)
                {
                    if (this.GridType is MergeResultGridType)
                    {
                        // For merged-result grids, counts each merge's results whose group is in
                        // MergeQualifyingGroups, or all of them when that list is empty, and
                        // returns the largest count. For example, merges with 18 and 22 matching
                        // results give 22; with no merges it gives 0.
                        var qgrps = new HashSet<string>(MergeQualifyingGroups ?? new string[0]);
                        var merges = _qualifyingMerges;
                        return
                            (merges ?? Enumerable.Empty<Merge>())
                            .Select(
                                   m => m.Results?.Count(x => qgrps.Count == 0 || qgrps.Contains(x.Group)) ?? 0)
                               .OrderByDescending(x => x)
                               .FirstOrDefault();
                    }

                    // Counts distinct event competitors that are currently active in any
                    // qualifying session.
                    int fromSessions = _qualifyingSessions.SelectMany(s => s.ActiveRaceCompetitors, (s, rc) => rc.EventCompetitor).Distinct().Count();
                    // Counts distinct competitor ids in the qualifying sessions' confirmed
                    // results. Sessions without results and null rows are skipped. The larger of
                    // the two counts is returned, so a competitor who is absent from one source is
                    // still counted.
                    int numRc =
                        _qualifyingSessions.Where(s => s.ConfirmedResults != null)
                          .SelectMany(s => s.ConfirmedResults.Where(cr => cr != null), (s, rc) => rc.EventCompetitorId)
                          .Distinct()
                          .Count();
                    return Math.Max(fromSessions,numRc); 
                }

                // Example: 4 automatic qualifiers and 20 to qualify gives 24; if both are unset
                // the result is 0.
                if (AutomaticQualifiers.HasValue)
                {
                    count += AutomaticQualifiers.Value;
                }

                if (NumberToQualify.HasValue)
                {
                    count += NumberToQualify.Value;
                }

                return count;
            }
        }

        /// <summary>
        /// Builds a new list on each read. Event.Promoter is consulted only for competitors without
        /// an event competitor, so unmatched transponders appear only when the promoter allows them
        /// on the grid.
        /// </summary>
        public virtual IList<RaceCompetitor> ActiveRaceCompetitors =>
            RaceCompetitors.Where(
                x =>
                    x.Removed == false && // Not marked for deletion
                    (x.EventCompetitor == null && Event.Promoter.IncludeUnmatchedTxOnGrid.IsTrue() // Include unmatched transponders
                        || x.IsRacing)) // Or is actually racing (had been selected via tx map or (auto tx on and practice))
                .ToList();

        /// <summary>
        /// Lays out the grid for display. Active competitors are taken in GridPosition order. Each
        /// one gets an overall slot and a position within its class, and each class's list is
        /// returned in turn, ordered by the class's first overall slot.
        /// </summary>
        public virtual IList<RaceCompetitorGrid> GridCompetitors
        {
            get
            {
                var byClass = new Dictionary<string, List<RaceCompetitorGrid>>();
                int ix = -1;
                string lastKey = "";

                foreach (var rc in ActiveRaceCompetitors.OrderBy(c => c.GridPosition))
                {
                    // Without split-by-class every competitor shares the empty key, so no class
                    // jump ever occurs and overall slots are simply 0, 1, 2 and so on.
                    string key = SplitGridByClass
                                     ? rc.RaceClassCode
                                     : "";

                    ix++;

                    // A new class that would start on an odd slot is pushed to the next even one.
                    // For example, classes A, A, A, B give slots 0, 1, 2 and then 4 for the B
                    // competitor. The first competitor never moves, because slot 0 is already
                    // even.
                    if (SplitGridByClass && key != lastKey && ix % 2 == 1)
                    {
                        ix++; // the split-by-class grid algo starts lower classes on the left, so we increment the grid pos to ensure this
                    }

                    List<RaceCompetitorGrid> classRaceCompetitors;
                    if (!byClass.TryGetValue(key, out classRaceCompetitors))
                    {
                        classRaceCompetitors = new List<RaceCompetitorGrid>();
                        byClass[key] = classRaceCompetitors;
                    }

                    // Class positions count 0, 1, 2 and so on within each class. If a class
                    // reappears later in the order, it continues from its last position rather
                    // than restarting.
                    int classPos = classRaceCompetitors.Count == 0
                                       ? 0
                                       : classRaceCompetitors[classRaceCompetitors.Count - 1].ClassPosition + 1;
                    // Alignment alternates with class position. On tracks whose grid type is
                    // "2x2R" even class positions are Left; on any other track odd class positions
                    // are Left. The split also reads Track, so Track must be set.
                    RaceCompetitorGrid raceCompetitorGrid = new RaceCompetitorGrid
                                                       {
                                                           RaceCompetitor = rc,
                                                           OverallPosition = ix,
                                                           ClassPosition = classPos,
                                                           ClassCode = rc.RaceClassCode,
                                                           GridAlignment = ((classPos % 2 == (Track.GridType == "2x2R" ? 0 : 1)) ? "Left" : "Right")
                                                       };
                    classRaceCompetitors.Add(raceCompetitorGrid);

                    lastKey = key;
                }

                // Each class's list is ordered by the lowest overall slot it contains, so classes
                // come out in the order they first appear on the grid.
                return byClass.OrderBy(x => x.Value.Min(p => p.OverallPosition))
                              .SelectMany(x => x.Value).ToList();
            }
        }

        public virtual IList<RaceCompetitor> RaceCompetitors
        {
            get { return _raceCompetitors; }
            protected set { _raceCompetitors = value; }
        }

        public virtual IEnumerable<CompetitorGroup> Groups => _groups;
        public virtual int GroupCount => _groups.Count;
        /// <summary>
        /// Class codes of all groups, sorted and joined with underscores, e.g. groups in classes B
        /// and A give "A_B".
        /// </summary>
        public virtual string GroupCodes => string.Join("_", _groups.Select(g => g.RaceClass.Code).OrderBy(gc => gc));

        /// <summary>
        /// True when any of the given groups equals one of this session's groups; an empty input
        /// gives false.
        /// </summary>
        public virtual bool HasGroup(IEnumerable<CompetitorGroup> groups)
        {
            return groups.Any(x => Groups.Any(g => g.Equals(x)));
        }

        /// <summary>
        /// When nothing has been placed on the grid at all and every group member is expected,
        /// counts the racing event competitors in the session's groups. Otherwise counts active
        /// entries that have an event competitor. Removed entries still count towards the emptiness
        /// test.
        /// </summary>
        public virtual int CompetitorCount
        {
            get
            {
                if (_raceCompetitors.Count == 0 && ExpectAllInGroups)
                {
                    return AllCompetitors().Count();
                }

                return ActiveRaceCompetitors.Count(x => x.EventCompetitor != null);
            }
        }

        /// <summary>
        /// Racing event competitors of the event whose group Id matches one of this session's
        /// groups.
        /// </summary>
        private IEnumerable<EventCompetitor> AllCompetitors()
        {
            return
                Event.EventCompetitors.Where(
                    ec => ec.IsRacing && Groups.Any(g => g.Id == ec.Group.Id));
        }

        public virtual RaceStatus Status { get; set; }

        /// <summary>
        /// On the move to Finished from any state other than Finished or ResultConfirmed, a
        /// promoter with AutoHoldResult puts the result on hold, except in practice sessions. The
        /// new status is set in every case.
        /// </summary>
        public virtual void ChangeStatus(RaceStatus newStatus)
        {
            if (Status != RaceStatus.Finished 
                && Status != RaceStatus.ResultConfirmed 
                && newStatus == RaceStatus.Finished 
                && Event.Promoter.AutoHoldResult
                && SessionType.Id != SessionTypeEnum.Practice) // never for practice sessions
            {
                // Only a state that is ClearNoInvestigations is moved to OnHold, so any state already under
                // investigation is kept.
                if (SportingState == InvestigatoryState.ClearNoInvestigations)
                {
                    SportingState = InvestigatoryState.OnHold;
                }

                if (TechnicalState == InvestigatoryState.ClearNoInvestigations)
                {
                    TechnicalState = InvestigatoryState.OnHold;
                }
            }
            Status = newStatus;
        }

        public virtual SessionTypeBase SessionType { get; set; }

        public virtual Track Track { get; set; }

        public virtual IList<ConfirmedResult> ConfirmedResults { get; set; }
        /// <summary>
        /// Explicit penalties plus one ExclusionFromMeeting for each active competitor excluded
        /// from the meeting with an exclusion type. These are rebuilt on every read, so a missing
        /// WhenExcluded takes the time of that read.
        /// </summary>
        public virtual IEnumerable<PenaltyBase> Penalties => (_penalties ?? new List<PenaltyBase>())
            .Concat(ActiveRaceCompetitors.Where(rc => rc.ExcludedFromMeeting && rc.EventCompetitor?.ExclusionType != null)
                .Select(rc => new ExclusionFromMeeting {Type = rc.EventCompetitor.ExclusionType, Comment = rc.ExclusionMessage, Competitor = rc, WhenApplied = rc.WhenExcluded ?? DateTime.Now}))
            .ToList();

        public virtual void AddPenalty(PenaltyBase penalty)
        {
            _penalties.Add(penalty);
        }

        public virtual void RemovePenalty(PenaltyBase penalty)
        {
            _penalties.Remove(penalty);
        }

        public virtual WeatherStatus WeatherStatus { get; set; }

        public virtual double? StartTrackTemp { get; set; }
        public virtual double? EndTrackTemp { get; set; }

        /// <summary>
        /// Replacing the collection re-seeds the lap set if one has already been built; otherwise
        /// the new passings are picked up on first use.
        /// </summary>
        public virtual PassingCollection PassingCollection
        {
            get { return _passingCollection; }
            set
            {
                _passingCollection = value;
                ReloadLaps();
            }
        }

        /// <summary>
        /// The setter copies the given sequence into a new list, so later changes to the caller's
        /// collection are not seen here.
        /// </summary>
        public virtual IEnumerable<AuxInput> AuxInputs
        {
            get { return _auxInputs; }
            set { _auxInputs = value.ToList(); }
        }

        /// <summary>
        /// First laps are left out of best laps only when the track allows a shortcut on the first
        /// lap and the session type asks for the exclusion.
        /// </summary>
        public virtual bool ExcludeFirstLapFromBestLaps
            => Track.ShortcutOnFirstLap && SessionType.ExcludeFirstLapFromBestLaps;

        public virtual IObservable<object> ResultChanged => _resultChanged;

        public virtual TimeStamp.Precision MaxPrecision => _maxPrecision.Value;

        private void ResetMaxPrecision()
        {
            _maxPrecision = new Lazy<TimeStamp.Precision>(CalculateMaxPrecision);
        }

        /// <summary>
        /// Uses the minimum timing precision over the session's groups' classes. With no groups it
        /// uses the minimum over the race competitors, and with neither it uses Thousandths.
        /// </summary>
        private TimeStamp.Precision CalculateMaxPrecision()
        {
            if (Groups != null && Groups.Any())
            {
                return Groups.Min(g => g.RaceClass.TimingPrecision);
            }
            if (_raceCompetitors.Any())
            {
                return _raceCompetitors.Select(rc => rc.TimingPrecision).Min();
            }

            return TimeStamp.Precision.Thousandths;
        }

        /// <summary>
        /// True when any confirmed result row is not linked to a race competitor; null rows are
        /// ignored.
        /// </summary>
        public virtual bool HasUnassignedCompetitors
            => ConfirmedResults.Where(result => result != null).Any(result => result.RaceCompetitor == null);

        public virtual bool AllowMultipleKartsPerCompetitor { get; set; }

        public virtual IEnumerable<KartAssignmentHistory> KartAssignmentHistory => _kartAssignmentHistory;

        public virtual InvestigatoryState SportingState { get; set; }
        public virtual List<InvestigatoryComment> SportingComment { get; set; }
        public virtual InvestigatoryState TechnicalState { get; set; }
        public virtual List<InvestigatoryComment> TechnicalComment { get; set; }

        /// <summary>
        /// True when every group's class is in the given list and is not owner-driver; with no
        /// groups it is true, since All over an empty set holds.
        /// </summary>
        public virtual bool UseKarts(List<int> kartClasses) 
            => Groups.All(g => kartClasses.Contains(g.RaceClass.Id) && !(g.RaceClass.IsOwnerDriver ?? false));

        /// <summary>
        /// Uses the event's primary timing source, or Passing when there is no event or it has no
        /// source set.
        /// </summary>
        public virtual TimingSource PrimaryTimingSource => Event?.PrimaryTimingSource ?? TimingSource.Passing;

        /// <summary>
        /// Merges the technical and sporting states. Checks run in a fixed order: either OnHold
        /// wins; then both clear or concluded-without-action gives clear; then either with
        /// penalties; then either with penalties applied. Any remaining pair returns
        /// ClearNoInvestigations.
        /// </summary>
        public static InvestigatoryState CombinedInvestigatoryState(
            InvestigatoryState technicalState,
            InvestigatoryState sportingState)
        {
            if (technicalState == InvestigatoryState.OnHold || sportingState == InvestigatoryState.OnHold)
            {
                return InvestigatoryState.OnHold;
            }

            if ((technicalState == InvestigatoryState.ClearNoInvestigations||technicalState == InvestigatoryState.InvestigationsConcludedNoAction)
                && (sportingState == InvestigatoryState.ClearNoInvestigations||sportingState == InvestigatoryState.InvestigationsConcludedNoAction))
            {
                return InvestigatoryState.ClearNoInvestigations;
            }

            // Because this check comes first, technical Penalties with sporting PenaltiesApplied
            // returns InvestigationsConcludedPenalties.
            if (technicalState == InvestigatoryState.InvestigationsConcludedPenalties || sportingState == InvestigatoryState.InvestigationsConcludedPenalties)
            {
                return InvestigatoryState.InvestigationsConcludedPenalties;
            }

            if (technicalState == InvestigatoryState.InvestigationsConcludedPenaltiesApplied || sportingState == InvestigatoryState.InvestigationsConcludedPenaltiesApplied)
            {
                return InvestigatoryState.InvestigationsConcludedPenaltiesApplied;
            }

            return InvestigatoryState.ClearNoInvestigations;
        }

        #endregion

        /// <summary>
        /// A zero timestamp clears both green-flag values instead of storing zero, so
        /// GreenFlagTimestamp being null means no green flag.
        /// </summary>
        public virtual void SetGreenFlagTime(TimeStamp timeStamp, DateTime time)
        {
            if (timeStamp == TimeStamp.Zero)
            {
                GreenFlagTimestamp = null;
                GreenFlagTime = null;
                return;
            }

            GreenFlagTimestamp = timeStamp;
            GreenFlagTime = time;
        }

        /// <summary>
        /// A zero timestamp clears the start and leaves the laps untouched. A real timestamp is
        /// stored and, if laps already exist, they are re-based on it. The result tuple is empty
        /// whenever no re-basing happens.
        /// </summary>
        public virtual (IEnumerable<Passing>, IReadOnlyCollection<Lap>) SetRaceStartTime(TimeStamp timeStamp, DateTime time, TimeStamp firstPassingTimestamp)
        {
            if (timeStamp == TimeStamp.Zero)
            {
                RaceStartTimestamp = null;
                RaceStartTime = null;
            }
            else
            {
                RaceStartTimestamp = timeStamp;
                RaceStartTime = time;
                if (!_lapsBycompetitor.IsValueCreated)
                {
                    return (Enumerable.Empty<Passing>(), new Lap[0]);
                }
                // Laps are re-based from the green flag when one is recorded, and otherwise from
                // the supplied first passing timestamp, not from the new start timestamp itself.
                return _lapsBycompetitor.Value.SetRaceStartTime(GreenFlagTimestamp ?? firstPassingTimestamp);
            }

            return (Enumerable.Empty<Passing>(), new Lap[0]);
        }

        /// <summary>
        /// Adds the session unless it is already present by reference or by a matching positive Id.
        /// A newly added session's groups are merged into this session's groups.
        /// </summary>
        public virtual void AddQualifyingSession(Session qualifyingSession)
        {
            if (_qualifyingSessions.All(s => !ReferenceEquals(s,qualifyingSession) && (s.Id <= 0 || s.Id != qualifyingSession.Id)))
            {
                _qualifyingSessions.Add(qualifyingSession);
                AddGroups(qualifyingSession.Groups);
            }
        }

        /// <summary>
        /// Removes by reference or by positive Id; groups that came in with the session are left in
        /// place.
        /// </summary>
        public virtual void RemoveQualifyingSession(Session qualifyingSession)
        {
            Session toRemove =
                _qualifyingSessions.FirstOrDefault(s => ReferenceEquals(s, qualifyingSession) || s.Id > 0 && s.Id == qualifyingSession.Id);
            if (toRemove != null)
            {
                _qualifyingSessions.Remove(toRemove);
            }
        }

        /// <summary>
        /// Same duplicate rule as AddQualifyingSession: reference or matching positive Id; a new
        /// merge's groups are merged in too.
        /// </summary>
        public virtual void AddQualifyingMerge(Merge qualifyingMerge)
        {
            if (_qualifyingMerges.All(m => !ReferenceEquals(m, qualifyingMerge) && (m.Id <= 0 || m.Id != qualifyingMerge.Id)))
            {
                _qualifyingMerges.Add(qualifyingMerge);
                AddGroups(qualifyingMerge.Groups);
            }
        }

        public virtual void RemoveQualifyingMerge(Merge qualifyingMerge)
        {
            Merge toRemove =
                _qualifyingMerges.FirstOrDefault(m => ReferenceEquals(m, qualifyingMerge) || m.Id > 0 && m.Id == qualifyingMerge.Id);
            if (toRemove != null)
            {
                _qualifyingMerges.Remove(toRemove);
            }
        }

        public virtual void ClearGroups()
        {
            _groups.Clear();
        }

        /// <summary>
        /// Each group goes through AddGroup, so nulls and duplicates are skipped and the precision
        /// cache is reset once per group.
        /// </summary>
        public virtual void AddGroups(IEnumerable<CompetitorGroup> groups)
        {
            foreach (var group in groups)
            {
                AddGroup(group);
            }
        }

        /// <summary>
        /// Skips null groups and groups already present (by Contains), but resets the precision
        /// cache whenever a non-null group is passed.
        /// </summary>
        public virtual void AddGroup(CompetitorGroup group)
        {
            if (group == null)
            {
                return;
            }
            if (!Groups.Contains(group))
            {
                _groups.Add(group);
            }

            ResetMaxPrecision();
        }

        public virtual void RemoveGroup(CompetitorGroup group)
        {
            if (Groups.Contains(group))
            {
                _groups.Remove(group);
            }

            ResetMaxPrecision();
        }

        /// <summary>
        /// Reuses an entry for the same saved event competitor unless that entry has finished its
        /// run. A removed entry is revived with the new grid data, while an active one is returned
        /// unchanged. Otherwise a new entry is built and placed through the other overload, which
        /// shifts the grid.
        /// </summary>
        public virtual RaceCompetitor AddCompetitor(
            EventCompetitor competitor,
            short gridPosition,
            string qualification,
            IEnumerable<string> qualifyingBreakdown,
            IEnumerable<string> teamDrivers)
        {
            RaceCompetitor existingCompetitor =
                RaceCompetitors.FirstOrDefault(x => competitor.Id > 0 && x.EventCompetitorId == competitor.Id);
            // An entry whose RunComplete is true is not reused, so a new RaceCompetitor is created
            // for the same event competitor.
            if (existingCompetitor != null && !existingCompetitor.RunComplete.IsTrue())
            {
                if (existingCompetitor.Removed)
                {
                    //use and update the existing raceCompetitor because we've already run at least one lap with is
                    existingCompetitor.Removed = false;
                    existingCompetitor.GridPosition = gridPosition;
                    existingCompetitor.Qualification = qualification;
                    existingCompetitor.QualificationBreakdown = qualifyingBreakdown.ToList();
                    if (existingCompetitor.Drivers == null)
                    {
                        existingCompetitor.Drivers = new List<string>(teamDrivers);
                    }
                    else
                    {
                        existingCompetitor.Drivers.Clear();
                        existingCompetitor.Drivers.AddRange(teamDrivers);
                    }
                }

                // Reusing an entry does not renumber the grid; only the group is ensured.
                AddGroup(existingCompetitor.Group);
                return existingCompetitor;
            }

            // If we're here then we genuinely need a new RaceCompetitor
            var rc = new RaceCompetitor
            {
                Session = this,
                EventCompetitor = competitor,
                GridPosition = gridPosition,
                Qualification = qualification,
                QualificationBreakdown = qualifyingBreakdown.ToList(),
                Drivers = new List<string>(teamDrivers)
            };

            return AddCompetitor(rc);
        }

        /// <summary>
        /// Places the entry at its GridPosition and pushes every other competitor at or after that
        /// slot one place down. A prior entry for the same event competitor is dropped when it is
        /// the same object, has the same Id, or is flagged removed. The lookup only runs when the
        /// new entry has a positive Id.
        /// </summary>
        public virtual RaceCompetitor AddCompetitor(RaceCompetitor rc)
        {
            RaceCompetitor existingCompetitor =
                RaceCompetitors.FirstOrDefault(x => rc.Id > 0 && x.EventCompetitorId == rc.EventCompetitorId);

            if (existingCompetitor != null)
            {
                if (ReferenceEquals(existingCompetitor,rc) || existingCompetitor.Id == rc.Id || existingCompetitor.Removed)
                {
                    _raceCompetitors.Remove(existingCompetitor);
                }
            }

            _raceCompetitors.Add(rc);
            rc.Removed = false;
            // The entry was just appended, so when its slot ties with another, the stable OrderBy
            // keeps the existing competitor ahead of it in the loop.
            List<RaceCompetitor> ordered = _raceCompetitors.OrderBy(x => x.GridPosition).ToList();

            // Example: inserting at slot 2 when others hold slots 2, 3 and 5 renumbers them to 3,
            // 4 and 5. Any gaps after the insertion point are closed.
            short newPosition = (short) (rc.GridPosition + 1);
            RaceCompetitor lastRaceCompetitor = null;
            foreach (var raceCompetitor in ordered)
            {
                if (raceCompetitor.GridPosition >= rc.GridPosition && !ReferenceEquals(raceCompetitor,rc))
                {
                    // With split-by-class, a class change between neighbours in the ordered list
                    // moves the next slot up to an even number. The previous competitor may be one
                    // that was not shifted, or the inserted entry itself.
                    if (SplitGridByClass && lastRaceCompetitor != null && lastRaceCompetitor.RaceClassId != raceCompetitor.RaceClassId)
                    {
                        // NB this is the algorithm we currently use to split grids by class. It starts with an even number ie lowest class on left...
                        while (newPosition % 2 != 0)
                        {
                            newPosition++;
                        }
                    }
                    raceCompetitor.GridPosition = newPosition++;
                }
                lastRaceCompetitor = raceCompetitor;
            }

            AddGroup(rc.Group);
            return rc;
        }

        /// <summary>
        /// Replaces the list outright with no grid renumbering or duplicate checks; groups are
        /// still added for each entry.
        /// </summary>
        public virtual void AddCompetitors(IEnumerable<RaceCompetitor> competitors)
        {
            _raceCompetitors.Clear();
            foreach (RaceCompetitor rc in competitors)
            {
                _raceCompetitors.Add(rc);
                AddGroup(rc.Group);
            }
        }

        /// <summary>
        /// Soft-deletes: the entry stays in the list with Removed set, and any kart history that
        /// refers to the passed object is dropped. The remaining racing, non-removed competitors
        /// are then renumbered from 0. GridLastGenerated is updated even when nothing matched.
        /// </summary>
        public virtual void RemoveCompetitor(RaceCompetitor raceCompetitor)
        {
            RaceCompetitor rcToRemove = _raceCompetitors.FirstOrDefault(x => ReferenceEquals(x, raceCompetitor) || x.Id > 0 && x.Id == raceCompetitor.Id);
            if (rcToRemove != null)
            {
                rcToRemove.Removed = true;
                // For now, if there are any other kart history changes involving the removed comp,
                //  then remove them to avoid key errors
                foreach (var entry in KartAssignmentHistory.Where(x => x.RaceCompetitor == raceCompetitor)
                                                           .ToList())
                {
                    _kartAssignmentHistory.Remove(entry);
                }

                // Example: slots 0, 1, 3 left after removing slot 2 become 0, 1, 2; entries that
                // are not racing keep their old slots.
                short ix = 0;
    
                foreach (var rc in _raceCompetitors.Where(x => !x.Removed && x.IsRacing)
                                                   .OrderBy(x => x.GridPosition))
                {
                    rc.GridPosition = ix++;
                }
            }

            GridLastGenerated = DateTime.Now;
        }

        /// <summary>
        /// RemoveCompetitor only flags entries, so the list keeps its length while this loop runs.
        /// </summary>
        public virtual void ClearCompetitors()
        {
            for (int i = _raceCompetitors.Count - 1; i >= 0; i--)
            {
                RemoveCompetitor(_raceCompetitors[i]);
            }
        }

        /// <summary>
        /// Soft-removes every current entry, then re-adds the other session's active competitors in
        /// its grid order. Event competitors that already ran here get their old entries back
        /// rather than duplicates.
        /// </summary>
        public virtual IReadOnlyCollection<RaceCompetitor> SyncCompetitors(Session fromSession)
        {
            ClearCompetitors();
            var list = new List<RaceCompetitor>();
            foreach (var rc in fromSession.ActiveRaceCompetitors.OrderBy(x => x.GridPosition).ToList())
            {
                // need to go through this logic and mutate existing competitors that have already ran since that will leave laps
                // incorrectly orphaned
                list.Add(AddCompetitor(rc.EventCompetitor, rc.GridPosition, rc.Qualification, rc.QualificationBreakdown, rc.Drivers));
            }

            return list;
        }

        /// <summary>
        /// Matches on event competitor Id and includes entries flagged removed.
        /// </summary>
        public virtual bool HasCompetitor(EventCompetitor competitor)
        {
            return RaceCompetitors.Any(rc => rc.EventCompetitorId == competitor.Id);
        }

        /// <summary>
        /// Discarded inputs are returned unprocessed and are neither stored nor passed to the laps.
        /// Other inputs update the laps first and are then kept in AuxInputs.
        /// </summary>
        public virtual Tuple<AuxInput, Passing, IReadOnlyCollection<Lap>> AddAuxInput(AuxInput auxInput, TimeStamp photocellMatchThreshold)
        {
            if (auxInput.Discarded)
            {
                return Tuple.Create<AuxInput, Passing, IReadOnlyCollection<Lap>>(auxInput, null, new Lap[0]);
            }

            var (passing, laps) = _lapsBycompetitor.Value.AddAuxInput(auxInput, photocellMatchThreshold);
            _auxInputs.Add(auxInput);
            return Tuple.Create<AuxInput, Passing, IReadOnlyCollection<Lap>>(auxInput, passing, laps);
        }

        /// <summary>
        /// Forwards the passing to the laps with the session's minimum lap time. With
        /// FirstPassingReceived, the earliest valid start-loop passing among those returned becomes
        /// the race start.
        /// </summary>
        public virtual (IReadOnlyCollection<Passing> newPassings, IReadOnlyCollection<CompetitorLap> laps, AuxInput a, IReadOnlyCollection<Lap> resolvedLaps) 
            AddPassing(Passing passing, TimeStamp photocellMatchThreshold, ClockStartMode clockStartMode)
        {
            var (newPassings, laps, auxInput, resolvedLaps) = _lapsBycompetitor.Value.AddPassing(passing, MinimumLaptime, photocellMatchThreshold);
            // if this is the very 1st passing, use it to set the race start timestamp... 
            foreach (var pass in newPassings)
            {
                //Only set the start time based off the first passing
                if (pass.Status == PassingStatus.Valid && pass.Loop.IsStart
                    && clockStartMode == ClockStartMode.FirstPassingReceived)
                {
                    // The start is only moved earlier: it is set when none exists or is zero, or
                    // when this passing's timestamp is earlier than the current start.
                    if ((RaceStartTimestamp == null || RaceStartTimestamp == TimeStamp.Zero)
                        || (pass.PrimaryTimestamp.Item1 < RaceStartTimestamp))
                    {
                        SetRaceStartTime(pass.PrimaryTimestamp.Item1, pass.Time ?? DateTime.MinValue, pass.PrimaryTimestamp.Item1);
                    }
                }
            }

            return (newPassings, laps, auxInput, resolvedLaps);
        }

        public virtual (IReadOnlyCollection<Passing> newPassings, IReadOnlyCollection<CompetitorLap> laps, AuxInput a, IReadOnlyCollection<Lap> resolvedLaps) AssignPhotocellPassing(
            AuxInput auxInput,
            RaceCompetitor raceCompetitor, ClockStartMode clockStartMode)
        {
            // A photocell trigger before a recorded race start is marked TooEarly; with no start
            // recorded it is Valid.
            PassingStatus passingStatus =
                RaceStartTimestamp.HasValue && auxInput.Timestamp < RaceStartTimestamp.Value
                    ? PassingStatus.TooEarly
                    : PassingStatus.Valid;

            Passing passing = new Passing(auxInput.Loop,
                auxInput.PassingNumber,
                0,
                auxInput.RawTimestamp,
                auxInput.Time,
                physicalSensor: 0,
                sensorPrecision: 0,
                session: this,
                raceCompetitor: raceCompetitor,
                source: PassingSource.Photocell,
                status: passingStatus,
                isYellowFlagPassing: auxInput.IsYellowFlag);
            passing.AddAuxInput(auxInput);
            // A zero match threshold is passed because the aux input is already attached to this
            // passing.
            return AddPassing(passing, TimeStamp.Zero, clockStartMode);
        }

        /// <summary>
        /// Flags the input as discarded and removes it from the laps; it stays in AuxInputs.
        /// </summary>
        public virtual (AuxInput, IReadOnlyCollection<Lap>) DiscardPhotocellPassing(AuxInput auxInput)
        {
            auxInput.Discarded = true;
            var resolvedLaps = _lapsBycompetitor.Value.RemoveAuxInput(auxInput);
            return (auxInput, resolvedLaps);
        }

        /// <summary>
        /// Only manual passings can be deleted, and an unknown Id throws. The laps are updated
        /// before the passing leaves the collection, so they can still see it when recomputing.
        /// </summary>
        public virtual (Passing, IReadOnlyCollection<Passing>, IReadOnlyCollection<Lap>) DeletePassing(long passingId)
        {
            Passing passingToRemove = _passingCollection.FirstOrDefault(p => p.Id == passingId);
            if (passingToRemove == null)
            {
                throw new Exception($"Passing {passingId} not found");
            }

            if (passingToRemove.Source != PassingSource.Manual)
            {
                throw new Exception($"Failed to delete passing {passingId} ({passingToRemove.Source}): Only manual passings can be deleted");
            }

            var (updatedPassings, resolvedLaps) = _lapsBycompetitor.Value.RemovePassing(passingToRemove);
            _passingCollection.Remove(passingToRemove);
            return (passingToRemove, updatedPassings, resolvedLaps);
        }

        /// <summary>
        /// Factory for the lazy lap set; it captures the passings and aux inputs held at the moment
        /// of first use.
        /// </summary>
        private SessionCompetitorLaps InitializeLaps()
        {
            SessionCompetitorLaps laps = new SessionCompetitorLaps();
            laps.Initialize(this, PassingCollection, AuxInputs);
            return laps;
        }

        public virtual IEnumerable<CompetitorLaps> GetCompetitorLaps()
        {
            return _lapsBycompetitor.Value.GetCompetitorLaps();
        }

        public virtual IReadOnlyCollection<CompetitorLap> GetAllLaps()
        {
            return _lapsBycompetitor.Value.GetAllLaps();
        }

        public virtual int MaxLapSequence()
        {
            return _lapsBycompetitor.Value.MaxLapSequence;
        }

        /// <summary>
        /// This overload covers all passings and reuses the computed laps; the filtered overload
        /// below passes no laps.
        /// </summary>
        public virtual IReadOnlyCollection<SessionSector> GetSectorBySector()
        {
            return PassingCollection.GetSectorBySector(p => true, GetAllLaps());
        }

        public virtual IReadOnlyCollection<SessionSector> GetSectorBySector(Func<Passing, bool> passingSelector)
        {
            return PassingCollection.GetSectorBySector(passingSelector);
        }

        /// <summary>
        /// Complete laps only. Valid laps are always kept, and the first one starts the race.
        /// Before that, non-valid laps are skipped; after it, only Checkered and RedFlag laps are
        /// added.
        /// </summary>
        public virtual IReadOnlyCollection<CompetitorLap> GetRaceLapsForCompetitor(RaceCompetitor competitor)
        {
            // We only care about laps since the leader has completed their first lap...

            var lapsForCompetitor = _lapsBycompetitor.Value.GetLapsForCompetitor(competitor);

            var passedStartLine = false; // aka leader

            var raceLaps = new List<CompetitorLap>();
            // Example: complete laps with statuses Invalid, Valid, Invalid, Checkered yield the
            // Valid and Checkered laps.
            foreach (CompetitorLap lap in lapsForCompetitor.Where(l => l.IsComplete))
            {
                if (lap.Status == LapStatus.Valid)
                {
                    raceLaps.Add(lap);
                    passedStartLine = true;
                }
                else // aka race lap
                {
                    if (!passedStartLine)
                    {
                        continue;
                    }

                    if (lap.Status == LapStatus.Checkered || lap.Status == LapStatus.RedFlag)
                    {
                        raceLaps.Add(lap);
                    }
                }
            }
            
            return raceLaps;
        }

        public virtual IReadOnlyCollection<CompetitorLap> GetLapsForTransponder(int transponderId)
        {
            return _lapsBycompetitor.Value.GetLapsForTransponder(transponderId);
        }

        public virtual IReadOnlyCollection<CompetitorLap> GetLapsForCompetitor(RaceCompetitor raceCompetitor)
        {
            return _lapsBycompetitor.Value.GetLapsForCompetitor(raceCompetitor);
        }

        /// <summary>
        /// Moves the start to the given passing. The lap result of the nested SetRaceStartTime call
        /// is discarded, and the result of the laps' own SetFirstPassing is returned.
        /// </summary>
        public virtual (IEnumerable<Passing>, IReadOnlyCollection<Lap>) SetFirstPassing(Passing passing)
        {
            var oldStart = RaceStartTimestamp;
            var result = _lapsBycompetitor.Value.SetFirstPassing(passing);

            // Wall-clock start time is moved by the same offset as the timestamp; e.g. an old
            // start 2 s after the new first passing moves the start time 2 s earlier.
            if (RaceStartTime != null)
            {
                // With no previous start timestamp the offset is zero, so the wall-clock start
                // time is kept as it is.
                var timestampOffset = oldStart.HasValue ? passing.PrimaryTimestamp.Item1 - oldStart.Value : TimeStamp.Zero;
                var adjustedStartTime = RaceStartTime.Value.AddSeconds(timestampOffset.TotalSeconds);
                SetRaceStartTime(passing.PrimaryTimestamp.Item1, adjustedStartTime, passing.PrimaryTimestamp.Item1);
            }

            return result;
        }

        /// <summary>
        /// Records the finisher's timestamp as the chequered flag before the laps are updated.
        /// </summary>
        public virtual (IEnumerable<Passing>, IReadOnlyCollection<Lap>) SetFirstFinisher(Passing passing)
        {
            ChequeredFlagTimestamp = passing.PrimaryTimestamp.Item1;
            return _lapsBycompetitor.Value.SetFirstFinisher(passing);
        }

        public virtual (IEnumerable<Passing>, IReadOnlyCollection<Lap>) SetPassingState(
            IEnumerable<Passing> passing,
            PassingStatus newStatus)
        {
            return _lapsBycompetitor.Value.SetPassingStatus(passing, newStatus);
        }

        public virtual (IEnumerable<Passing>, IReadOnlyCollection<Lap>) DisallowLapTimes(
            IEnumerable<Passing> passing)
        {
            return _lapsBycompetitor.Value.DisallowLapTimes(passing);
        }

        public virtual (IEnumerable<Passing>, IReadOnlyCollection<Lap>) AllowLapTimes(IEnumerable<Passing> passing)
        {
            return _lapsBycompetitor.Value.AllowLapTimes(passing);
        }

        /// <summary>
        /// Clearing the start first means the nested SetRaceStartTime does not re-base laps,
        /// leaving the reset to the laps' FalseStart.
        /// </summary>
        public virtual (IEnumerable<Passing>, IReadOnlyCollection<Lap>) FalseStart()
        {
            SetGreenFlagTime(TimeStamp.Zero, DateTime.MinValue);
            SetRaceStartTime(TimeStamp.Zero, DateTime.MinValue, TimeStamp.Zero);
            return _lapsBycompetitor.Value.FalseStart();
        }

        public virtual (IEnumerable<Passing>, IReadOnlyCollection<Lap>) FalseStartRedFlagRestart(TimeStamp timeStamp)
        {
            return _lapsBycompetitor.Value.FalseStartRedFlagRestart(timeStamp);
        }

        public virtual (IEnumerable<Passing>, IReadOnlyCollection<Lap>) RollbackToLap(
            int lapNumber,
            LapStatus rollbackPassingStatus)
        {
            return _lapsBycompetitor.Value.RollbackToLap(lapNumber, rollbackPassingStatus);
        }

        public virtual (IEnumerable<Passing>, IReadOnlyCollection<Lap>) AssignLap(long lapPassingId, RaceCompetitor raceCompetitor)
        {
            return _lapsBycompetitor.Value.AssignLap(lapPassingId, raceCompetitor);
        }

        public virtual (IEnumerable<Passing>, IReadOnlyCollection<Lap>) UpdateManualPassingTimestamp(int raceCompetitorId, long passingId, RawTimeStamp timestamp)
        {
            return _lapsBycompetitor.Value.UpdateManualPassingTimestamp(raceCompetitorId, passingId, timestamp);
        }

        /// <summary>
        /// True for Final and FinalB session types; false when no session type is set.
        /// </summary>
        public virtual bool IsFinal()
        {
            return this.SessionType != null && (this.SessionType.Id == SessionTypeEnum.Final || this.SessionType.Id == SessionTypeEnum.FinalB);
        }

        /// <summary>
        /// Full standings including adjustments: the session form is non-live, while
        /// GetCurrentResult asks for live standings.
        /// </summary>
        public virtual CurrentResult? GetSessionResult()
        {
            return GetCurrentResult(excludeAdjustments: false, isLive: false);
        }

        public virtual CurrentResult? GetCurrentResult()
        {
            return GetCurrentResult(excludeAdjustments: false, isLive: true);
        }

        /// <summary>
        /// Computes standings for the window around one competitor's valid laps. Returns null when
        /// the competitor has none. The filter then keeps only entries seen with at least one lap.
        /// </summary>
        public virtual CurrentResult? CalculateRunResult(RaceCompetitor raceCompetitor)
        {
            List<CompetitorLap> raceCompetitorLaps = _lapsBycompetitor.Value.GetLapsForCompetitor(raceCompetitor)
                .Where(l => l.Status == LapStatus.Valid)
                .ToList();

            if (!raceCompetitorLaps.Any())
            {
                return null;
            }

            // Example: a first valid lap starting at 100 s and a last one ending at 700 s give a
            // window from 40 s to 760 s.
            CompetitorLap startLap = raceCompetitorLaps.First();
            CompetitorLap finishLap = raceCompetitorLaps.Last();

            TimeStamp startTime = startLap.EarliestSfTimestamp;
            TimeStamp finishTime = finishLap.LatestSfTimestamp;

            // The window runs from 60 s before the competitor's first valid lap to 60 s after
            // their last, and no finished competitor is hidden.
            IList<CompetitorInfo> currentResult = SessionType.CalculateCurrentResult(
                this,
                excludeAdjustments: false,
                start: startTime.Add(-60d),
                finish: finishTime.Add(60d),
                recordsByClass: this.Track.GetRecordsByClass(),
                arriveAndDriveDelay: TimeSpan.MaxValue,
                isLive: false);

            return new CurrentResult(this, currentResult.Where(x => x != null && x.Seen && x.NumberOfLaps > 0).ToList());
        }
        
        /// <summary>
        /// Recalculates and then snapshots the list under the same lock, so the CurrentResult never
        /// wraps a half-written list.
        /// </summary>
        private CurrentResult? GetCurrentResult(bool excludeAdjustments, bool isLive)
        {
            CalculateCurrentResult(excludeAdjustments, isLive);

            lock (_currentResultLock)
            {
                return new CurrentResult(this, _currentResult);
            }
        }

        private void CalculateCurrentResult(bool excludeAdjustments, bool isLive)
        {
            lock (_currentResultLock)
            {
                // Competitors are hidden after the event's HideCompetitorsAfter delay, or after
                // 120 seconds when that is not set.
                this._currentResult = this.SessionType.CalculateCurrentResult(
                    this,
                    excludeAdjustments: excludeAdjustments,
                    start: null,
                    finish: null,
                    recordsByClass: this.Track.GetRecordsByClass(),
                    arriveAndDriveDelay: this.Event.HideCompetitorsAfter ?? TimeSpan.FromSeconds(120),
                    isLive: isLive);
            }
        }

        /// <summary>
        /// Returns the stored confirmed result when the session is confirmed, results exist, and
        /// neither a forced recalculation nor an unadjusted view is asked for. Otherwise it
        /// computes a temporary result. Captions come from the unfiltered rows; the filter applies
        /// only to the returned results.
        /// </summary>
        public virtual Tuple<IEnumerable<ConfirmedResult>, Dictionary<RaceClass, string[]>> GetFilteredResult(
            bool forceRecalculate,
            bool excludeAdjustments,
            IEnumerable<ConfirmedResult> current,
            Dictionary<int,string[]> classFilter = null)
        {
            // An empty or null filter keeps everything. Otherwise the class Id must be a key, and
            // its sub-class list must be empty, null or contain the row's sub-class, e.g. {5:
            // ["J"]} keeps only class 5 rows in sub-class J.
            static bool IsIncludedByClassFilter(Dictionary<int, string[]> classFilter, ConfirmedResult cr)
            {
                if (classFilter == null || classFilter.Count == 0)
                {
                    return true;
                }

                return
                    classFilter.TryGetValue(cr.RaceClassId, out var includedClasses) &&
                    (includedClasses == null ||
                     includedClasses.Length == 0 ||
                     includedClasses.Any(scf => scf == cr.SubClassExcNovice));
            }

            IList<ConfirmedResult> result;
            if (!forceRecalculate && !excludeAdjustments && Status == RaceStatus.ResultConfirmed
                                  && ConfirmedResults != null && ConfirmedResults.Count > 0)
            {
                result = ConfirmedResults;
            }
            else
            {
                result = GetTemporaryResult(excludeAdjustments, current).ToList();
            }

            // Maps each race class present to the distinct sub-class codes of its rows.
            var groupCaptions = result.Where(x => x?.RaceCompetitor?.EventCompetitor != null)
                                      .GroupBy(r => r.RaceCompetitor.EventCompetitor.RaceClass)
                                      .ToDictionary(r => r.Key, r => r.GroupBy(x => x.SubClassExcNovice).Select(x => x.Key).ToArray());

            var filteredResult = result.Where(r => r != null && IsIncludedByClassFilter(classFilter, r)).ToList();
            return Tuple.Create(filteredResult as IEnumerable<ConfirmedResult>, groupCaptions);
        }

        /// <summary>
        /// Rebuilds confirmed-result rows from freshly computed non-live standings. Rows already in
        /// current are reused so that their manual adjustments survive, and a new row is made for
        /// each unmatched competitor. The rows then pass through ApplyAdjustmentsAndPenalties.
        /// </summary>
        public virtual IEnumerable<ConfirmedResult> GetTemporaryResult(bool excludeAdjustments, IEnumerable<ConfirmedResult> current)
        {
            CalculateCurrentResult(excludeAdjustments, false);
            var newResult = _currentResult;
            // Existing rows are keyed by CompetitorId and looked up below by each standings
            // entry's RaceCompetitorId. When ids repeat, the first row wins.
            var lookup = (current ?? Enumerable.Empty<ConfirmedResult>())
                                                .Where(result => result != null)
                                                .ToLookup(result => result.CompetitorId)
                                                .ToDictionary(result => result.Key, result => result.First());

            // Positions start at 1 and index 0 holds a null placeholder, so a row's index equals
            // its position.
            short raceCompetitorGridPosition = 1;
            var unwrappedResult = new List<ConfirmedResult>();

            foreach (var rc in newResult)
            {
                // Need to ensure that the "result" we're building has holes so that the positions in the list are
                //      the same as the result position.
                //  Example:
                //      f1: race competitor P1 with no laps, ie position = 1
                //      .: resultArray[1] == null, ie nothing in "P1" position
                //      f2: no race competitor P2 with 3 laps, ie position = 2
                //      .: resultArray[2] != null, ie compeitor in "P2" position
                //  NB: the 0th placeholder, so array length = grid size +1
                //  Similar to positions in the grid... a golf score style results example is 1, t2, t2. Grid needs
                //  t2 and t3 to avoid div/0 for quali times lost.

                while (unwrappedResult.Count <= raceCompetitorGridPosition)
                {
                    unwrappedResult.Add(null);
                }

                ConfirmedResult r;

                if (!lookup.TryGetValue(rc.RaceCompetitorId, out r))
                {
                    // After the padding above the list length is position + 1, so this is the
                    // current position, e.g. 3 for the third entry.
                    r = new ConfirmedResult
                    {
                        Session = this,
                        Position = (short)(unwrappedResult.Count - 1),
                    };
                }
                else
                {
                    r.ClearPenalties();
                }

                unwrappedResult[raceCompetitorGridPosition] = r;

                // Stored adjustments are wiped when an unadjusted view is wanted or when the row
                // was a lap correction, so stale values are not reapplied.
                if (excludeAdjustments || r.AdjustmentType == AdjustmentType.CorrectLap)
                {
                    r.Reset();
                }

                r.RaceCompetitor = rc.Competitor;

                r.TrueLaps = rc.NumberOfLaps;
                // A lap adjustment is copied from the race competitor only when adjustments are
                // wanted, the computed laps differ from the adjusted laps, and the competitor has
                // one.
                if (!excludeAdjustments && rc.NumberOfLaps != rc.AdjustedLaps && r != null)
                {
                    if (r.RaceCompetitor?.LapAdjustment != null)
                    {
                        r.AdjustedLaps = r.RaceCompetitor?.LapAdjustment;
                        r.AdjustmentType = AdjustmentType.LapAdjust;
                    }
                }
                r.TrueRaceTime = rc.RaceTime;
                r.AverageRaceSpeed = CalculateAverageSpeed(rc.RaceTime, rc.AdjustedLaps);
                r.Gap = string.Empty;
                r.Split = string.Empty;
                r.TrueBestLapTime = rc.BestLaptime;
                r.IsEligableForBestLap = rc.IsEligableForBestLap;
                r.BestLapTimestamp = rc.BestLapTimestamp;
                r.BestLapNumber = rc.BestLapNumber;
                r.BestLapAvSpeed = CalculateAverageSpeed(rc.BestLaptime, 1);
                r.TrueSecondBestLapTime = rc.SecondBestLaptime;
                r.SecondBestLapTimestamp = rc.SecondBestLapTimestamp;
                r.SecondBestLapNumber = rc.SecondBestLapNumber;
                r.ThirdBestLapTime = rc.ThirdBestLaptime;
                r.ThirdBestLapTimestamp = rc.ThirdBestLapTimestamp;
                r.ThirdBestLapNumber = rc.ThirdBestLapNumber;
                r.AverageLapTime = rc.AverageLaptime;
                r.Sector1Time = rc.BestSector1Time;
                r.BestSector1Lap = rc.BestSector1Lap;
                r.Sector2Time = rc.BestSector2Time;
                r.BestSector2Lap = rc.BestSector2Lap;
                r.Sector3Time = rc.BestSector3Time;
                r.BestSector3Lap = rc.BestSector3Lap;
                // A starter must have been seen, and its last lap timestamp must be at or after a
                // recorded race start.
                r.Starter = rc.Seen && RaceStartTimestamp.HasValue && rc.LastLapTimestamp >= RaceStartTimestamp.Value;
                r.Transponder = rc.Transponder;
                r.Finisher = true;
                r.NumberOfStops = rc.NumberOfStops;

                // The best-lap status is only recomputed when it is None or the best lap has
                // changed, so a status set on an unchanged time is kept.
                if (r.BestLapStatus == ResultBestLapStatus.None || r.BestLapTime != rc.BestLaptime) 
                {
                    r.BestLapStatus = rc.IsBestLapNewRecord ? ResultBestLapStatus.NewSessionRecord : ResultBestLapStatus.None;
                }

                // Points are zeroed here and assigned later by the point schemes.
                r.TrueChampPoints = 0;
                r.TrueHeatPoints = 0;

                raceCompetitorGridPosition++;
            }

            return ApplyAdjustmentsAndPenalties(unwrappedResult, excludeAdjustments);
        }

        /// <summary>
        /// Order matters. Stale exclusions, points and penalties are cleared; rows are sorted;
        /// manual positions go in; then time, best-lap-deletion and other penalties; then points;
        /// then point penalties. Gaps are worked out last from the final order.
        /// </summary>
        private IEnumerable<ConfirmedResult> ApplyAdjustmentsAndPenalties(IList<ConfirmedResult> newResult, bool excludeAdjustments)
        {
            foreach (var confirmedResult in newResult.Where(x => x != null))
            {
                confirmedResult.IsExcluded = false;
                confirmedResult.ExclusionCode = null;

                confirmedResult.TrueHeatPoints = 0;
                confirmedResult.TrueChampPoints = 0;
                confirmedResult.ClearPenalties();
            }

            //Remove null entries from start of list. These null entries exist to keep the index and result position consistant
            newResult = newResult.Where((x, ix) => ix == 0 || x != null).ToList();

            // need to do an initial sort in case the penalties are order 
            // dependent and the result is empty
            SessionType.SortResult(newResult, MaxPrecision);

            // Picks the order penalties are applied in: by issue time, or by result position from
            // last to first.
            Comparison<PenaltyBase> comparison;
            if (Event.Promoter.PenaltyApplicationOrder == ApplyPenaltiesIn.OrderIssued)
            {
                // OrderIssued is pretty crazy but we still need some way of estimating the 
                // order these penalties were issued in the likely event this is 
                // being recalculated from
                // loaded data rather than the actual timing. 

                comparison = (p1, p2) => p1.WhenApplied.CompareTo(p2.WhenApplied);
            }
            else // Grid order
            {
                // some penalties (ie percentage) need to be applied in last to
                // first order rather than overall time order
                var lookup = newResult.Where(x => x?.RaceCompetitor != null)
                                      .ToDictionary(x => x.RaceCompetitor, x => x.Position);

                // Sorts penalties by position descending, e.g. P7's penalty runs before P3's.
                // Competitors missing from the result count as position 100 and so run before most
                // others.
                comparison = (p1, p2) =>
                             {

                     var indexA = lookup.TryGetValue(p1.Competitor, out var t) ? t : 100;

                     var indexB = lookup.TryGetValue(p2.Competitor, out t) ? t : 100;
                     return indexB.CompareTo(indexA);
                 };
            }

            if (!excludeAdjustments)
            {
                // Rows with a manual position are moved in ascending order of that position, so
                // lower targets are placed first.
                var raceCompetitorTimeAdj = newResult.Where(rsr => rsr != null && rsr.AdjustedPosition.HasValue)
                                                      .OrderBy(rsr => rsr.AdjustedPosition)
                                                      .ToList();
                bool hasRaceCompetitorTimeAdj = false;
                foreach (var rsr in raceCompetitorTimeAdj)
                {
                    hasRaceCompetitorTimeAdj = true;
                    newResult.Remove(rsr);
                    // The index counts the placeholder at 0, so AdjustedPosition 1 means first
                    // place; targets past the end append the row.
                    if (rsr.AdjustedPosition.Value < newResult.Count)
                    {
                        newResult.Insert(rsr.AdjustedPosition.Value, rsr);
                    }
                    else
                    {
                        newResult.Add(rsr);
                    }
                }

                if (hasRaceCompetitorTimeAdj)
                {
                    // After any manual move, positions are renumbered from the indices, starting
                    // at 1 after the placeholder.
                    for (var i = (short)1; i < newResult.Count; i++)
                    {
                        newResult[i].Position = i;
                    }
                }

                var timePenalties = new List<TimePenalty>(Penalties.OfType<TimePenalty>());
                if (timePenalties.Any())
                {
                    timePenalties.Sort(comparison);
                    timePenalties.ForEach(x => x.ApplyPenalty(
                        newResult, 
                        Event.Promoter.PlacePenaltyMode, 
                        Event.Promoter.PenaltyApplicationOrder));
                }

                // Best-lap deletion penalties are grouped per competitor and combined into one
                // penalty.
                var deleteBestLapPenalties = Penalties.Where(p => p is DeleteBestLapsPenalty)
                                                      .ToLookup(x => x.Competitor)
                                                      .ToDictionary(x => x.Key, x => x.ToList());
                foreach (var deleteBestLaps in deleteBestLapPenalties)
                {
                    // Example: 10 and 5 for one competitor become a single penalty of 15.
                    var totalPercentage = deleteBestLaps.Value.Sum(x => x.Penalty);
                    var combinedPenalty = new DeleteBestLapsPenalty { Competitor = deleteBestLaps.Key, Penalty = totalPercentage };
                    combinedPenalty.ApplyPenalty(newResult, 
                                                 Event.Promoter.PlacePenaltyMode, 
                                                 Event.Promoter.PenaltyApplicationOrder);
                }

                // The remaining penalty types run in the same order as the time penalties.
                var penalties = Penalties.Where(
                    p => !(p is PointPenalty) // points penalties applied after all points assigned
                         && !(p is TimePenalty) // we already applied the time penalties
                         && !(p is DeleteBestLapsPenalty)) // percentage penalties done above in combination
                                         .ToList();

                if (penalties.Any())
                {
                    penalties.Sort(comparison);
                    penalties.ForEach(x => x.ApplyPenalty(
                        newResult, 
                        Event.Promoter.PlacePenaltyMode, 
                        Event.Promoter.PenaltyApplicationOrder));
                }
            }

            // Only schemes with a PointScheme attached take part.
            var champPoints = PointSchemes.Where(ps => ps.PointScheme != null);

            foreach (var sps in champPoints)
            {
                // When the relevant split flag is set, points are assigned separately within each
                // class, in position order.
                if ((sps.PointSchemeType == PointSchemeType.Champ && SplitPointsByClass)
                    || (sps.PointSchemeType == PointSchemeType.Heat && SplitGridPointsByClass))
                {
                    var groupByClass = newResult.Where(cr => cr != null).GroupBy(cr => cr.ClassCode).Select(g => g);
                    foreach (var crByClass in groupByClass)
                    {
                        sps.PointScheme.AssignPoints(crByClass.OrderBy(c => c.Position).ToList(), sps.PointSchemeType);
                    }
                }
                else
                {
                    // The unsplit call passes the whole list, including the null placeholder at
                    // index 0.
                    sps.PointScheme.AssignPoints(newResult, sps.PointSchemeType);
                }
            }

            if (!excludeAdjustments)
            {
                // Point penalties run only after all points have been assigned, so they adjust the
                // final totals.
                var pointPenalties = new List<PointPenalty>(new List<PenaltyBase>(Penalties).OfType<PointPenalty>());
                if (pointPenalties.Any())
                {
                    pointPenalties.Sort(comparison);
                    pointPenalties.ForEach(x => x.ApplyPenalty(
                        newResult, 
                        Event.Promoter.PlacePenaltyMode, 
                        Event.Promoter.PenaltyApplicationOrder));
                }

                // Adjusted values equal to the true values are nulled so they no longer count as
                // adjustments. A LapAdjust row with no adjustment left becomes PenaltyOnly.
                foreach (var confirmedResult in newResult.Where(x => x != null))
                {
                    if (confirmedResult.AdjustedLapsValue == confirmedResult.TrueLaps)
                    {
                        confirmedResult.AdjustedLaps = null;
                    }

                    if (confirmedResult.AdjustedRaceTime == confirmedResult.TrueRaceTime)
                    {
                        confirmedResult.AdjustedRaceTime = null;
                    }

                    if (confirmedResult.AdjustedHeatPoints == confirmedResult.TrueHeatPoints)
                    {
                        confirmedResult.AdjustedHeatPoints = null;
                    }

                    if (confirmedResult.AdjustedChampPoints == confirmedResult.TrueChampPoints)
                    {
                        confirmedResult.AdjustedChampPoints = null;
                    }

                    if (confirmedResult.StarterOverride == confirmedResult.TrueStarter)
                    {
                        confirmedResult.StarterOverride = null;
                    }

                    if (confirmedResult.FinisherOverride == confirmedResult.TrueFinisher)
                    {
                        confirmedResult.FinisherOverride = null;
                    }

                    if (confirmedResult.AdjustmentType == AdjustmentType.LapAdjust)
                    {
                        confirmedResult.AdjustmentType =
                            confirmedResult.AdjustedLaps != null
                                || confirmedResult.AdjustedRaceTime != null
                                || confirmedResult.AdjustedHeatPoints != null
                                || confirmedResult.AdjustedChampPoints != null
                                || confirmedResult.AdjustedPosition != null
                                || confirmedResult.AdjustedBestLapTime != null
                                || confirmedResult.StarterOverride != null
                                || confirmedResult.FinisherOverride != null
                                ? AdjustmentType.LapAdjust
                                : AdjustmentType.PenaltyOnly;
                    }
                }  
            }

            // The first non-null row is the leader and keeps empty gaps. Each later row that is
            // not excluded is given a gap to the leader and a split to the row just before it.
            ConfirmedResult previous = null;
            ConfirmedResult previousNonFinisher = null;
            foreach (var confirmedResult in newResult)
            {
                //If result is null, this is a placeholder for something that won't be seen on the result (eg shared kart)
                if (confirmedResult != null)
                {
                    if (previous == null)
                    {
                        confirmedResult.Gap = string.Empty;
                        confirmedResult.Split = string.Empty;
                        previous = confirmedResult;
                    }
                    else if (!confirmedResult.IsExcluded)
                    {
                        confirmedResult.Gap = SessionType.FormatGap(previous, confirmedResult, MaxPrecision);
                        confirmedResult.Split = SessionType.FormatGap(previousNonFinisher, confirmedResult, MaxPrecision);
                    }

                    // Excluded rows get no gap or split here but still become the reference for
                    // the next row's split.
                    previousNonFinisher = confirmedResult;
                }

            }

            return newResult;
        }

        /// <summary>
        /// Hashes the stored result, rebuilds it from timing, and keeps nulls, starters, and rows
        /// whose competitor is not a kart competitor. Rows for kart competitors that did not start
        /// are dropped.
        /// </summary>
        public virtual void RecalculateResult(bool confirmResult = false)
        {
            var resultHash = CalculateResultHash();
            var newResult = GetTemporaryResult(false, ConfirmedResults).Where(r => r == null || r.Starter || (r.RaceCompetitor != null && !r.RaceCompetitor.IsKartCompetitor)).ToList();
            UpdateConfirmedResult(confirmResult, newResult, resultHash);
        }

        /// <summary>
        /// Reapplies adjustments and penalties to the stored rows. It compares against
        /// LastIssuedHash, so a change is counted only against the last issued version.
        /// </summary>
        public virtual void RecalculateConfirmedResult(bool confirmResult)
        {
            var newResult = ApplyAdjustmentsAndPenalties(ConfirmedResults, false);
            UpdateConfirmedResult(confirmResult, newResult.ToList(), LastIssuedHash);
        }

        /// <summary>
        /// Replaces ConfirmedResults in place, so ConfirmedResults must not be null. Confirming
        /// sets the status and issues a new version only when the hash differs from before or from
        /// the last issued one.
        /// </summary>
        private void UpdateConfirmedResult(bool confirmResult, IList<ConfirmedResult> newResult, int resultHash)
        {
            // Row hashes are folded as (33 × a) XOR b, e.g. hashes 1 and 2 give 33 XOR 2 = 35; an
            // all-null result hashes to 0.
            var newHash = !newResult.Any(x => x != null)
                              ? 0
                              : newResult
                                  .Where(x => x != null)
                                  .Select(x => x.CalculateHash())
                                  .Aggregate((a, b) => 33 * a ^ b);

            var anyChanged = (resultHash != newHash);
            // newResult is a separate list from ApplyAdjustmentsAndPenalties or ToList, so
            // clearing ConfirmedResults does not empty it.
            ConfirmedResults.Clear();
            foreach (var res in newResult)
            {
                ConfirmedResults.Add(res);
            }

            if (confirmResult)
            {
                Status = RaceStatus.ResultConfirmed;

                if (anyChanged || LastIssuedHash != newHash)
                {
                    ResultVersion++;
                    LastIssued = DateTime.Now;
                    LastIssuedHash = newHash;
                    // FirstIssued is set on the first issue and pulled back if it ever lies after
                    // LastIssued.
                    if (FirstIssued == null || FirstIssued > LastIssued) FirstIssued = LastIssued;
                }
            }

            // Subscribers are told on every update, whether or not the result was confirmed or
            // changed.
            _resultChanged.OnNext(null);
        }

        /// <summary>
        /// Calculate a comparable hash of the current session result
        /// Changes in the result will be captured
        /// </summary>
        /// <returns>The result hash</returns>
        public virtual int CalculateResultHash()
        {
            // Uses the same fold as UpdateConfirmedResult, so the two hashes can be compared
            // directly; returns 0 when there are no rows.
            if (ConfirmedResults != null
                && ConfirmedResults.Any(x => x != null))
            {
                return ConfirmedResults
                            .Where(x => x != null)
                            .Select(x => x.CalculateHash())
                            .Aggregate((a, b) => 33 * a ^ b);
            }
            return 0;
        }
        
        /// <summary>
        /// Calculate a comparable hash of the current session grid
        /// Changes in grid order or in transponder allocation will be captured
        /// </summary>
        /// <returns>The grid hash</returns>
        public virtual int CalculateGridHash()
        {
            // Only non-removed entries in grid order are hashed, so reordering or re-mapping them
            // changes the value.
            var rcs = _raceCompetitors.Where(rc => !rc.Removed).OrderBy(rc => rc.GridPosition).ToList();
            if (rcs.Count > 0)
            {
                return rcs
                    .Select(rc => rc.CalculateGridHash())
                    .Aggregate((a, b) => 33 * a ^ b);
            }
            return 0;
        }

        /// <summary>
        /// Returns 0 for a zero time. Otherwise it multiplies track length by laps and 0.0006214,
        /// divides by the time in hours, and rounds to three decimals.
        /// </summary>
        public virtual float CalculateAverageSpeed(TimeStamp timeStamp, short numberOfLaps)
        {
            if (timeStamp == TimeStamp.Zero)
            {
                return 0;
            }

            // Example: length 1000, 10 laps and 600 s give 6.214 / (600 / 3600) = 37.284.
            return (float)Math.Round(Track.Length * 
                numberOfLaps * 0.0006214 
                / (timeStamp.TotalSeconds / 3600d), 3);
        }

        /// <summary>
        /// One entry per active competitor; builds the laps on first use.
        /// </summary>
        public virtual IDictionary<RaceCompetitor, IReadOnlyCollection<Pitstop>> GetStops()
        {
            return ActiveRaceCompetitors.ToDictionary(
                rc => rc,
                rc => _lapsBycompetitor.Value.GetStopsForCompetitor(rc));
        }

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Only when every group member is expected: appends any racing group competitor without an
        /// entry. Each one goes one slot after the current highest grid position, which includes
        /// removed entries.
        /// </summary>
        public virtual IEnumerable<RaceCompetitor> CheckAllInGrid(bool recalculateResult)
        {
            if (!ExpectAllInGroups)
            {
                return Enumerable.Empty<RaceCompetitor>();
            }

            var added = new List<RaceCompetitor>();

            foreach (EventCompetitor ec in AllCompetitors().Where(
                ec => _raceCompetitors.All(c => c.EventCompetitorId != ec.Id)))
            {
                // The highest slot is read again on each pass, so the additions take consecutive
                // slots, e.g. max 11 gives 12, 13 and so on.
                short gridPos = _raceCompetitors.Count == 0
                    ? (short)0
                    : (short)(_raceCompetitors.Max(c => c.GridPosition) + 1);

                added.Add(AddCompetitor(ec, gridPos, string.Empty, Enumerable.Empty<string>(), Enumerable.Empty<string>()));
            }

            if (recalculateResult)
            {
                CalculateCurrentResult(false, false);
            }

            return added;
        }

        /// <summary>
        /// Clears and re-adds through AddGroup, so nulls and duplicates in the input are dropped.
        /// </summary>
        public virtual void SetGroups(List<CompetitorGroup> groups)
        {
            _groups.Clear();
            foreach (var group in groups)
            {
                AddGroup(group);
            }

            ResetMaxPrecision();
        }

        /// <summary>
        /// Links each given session and gathers its groups, filtered by groupFilter, where an empty
        /// filter keeps all. The gathered set replaces the session's groups, and sessions no longer
        /// listed are unlinked. Any session that uses this one as its repechage is refreshed the
        /// same way.
        /// </summary>
        public virtual void RefreshQualifyingSessions(
            List<Session> qualifyingSessions, 
            List<CompetitorGroup> groupFilter)
        {
            var groups = new List<CompetitorGroup>();
            foreach (Session qualifyingSession in qualifyingSessions)
            {
                AddQualifyingSession(qualifyingSession);

                var qualifyingSessionGroups = qualifyingSession.Groups.Where(g => groupFilter.Count == 0 || groupFilter.Contains(g));
                foreach (var group in qualifyingSessionGroups)
                {
                    if (!groups.Contains(group))
                    {
                        groups.Add(group);
                    }
                }
            }
            SetGroups(groups);

            // Unlinking compares Ids only, so listed and linked sessions must carry matching Ids
            // to be kept.
            var sessionsToRemove = QualifyingSessions.Where(s => qualifyingSessions.All(ses => ses.Id != s.Id)).ToArray();
            foreach (var sessionToRemove in sessionsToRemove)
            {
                RemoveQualifyingSession(sessionToRemove);
            }

            Event?.Sessions.FirstOrDefault(s => s.Repechage == this)?.RefreshQualifyingSessions(qualifyingSessions, groupFilter);
        }

        /// <summary>
        /// Group members when all are expected; otherwise the event competitors behind active grid
        /// entries.
        /// </summary>
        public virtual IEnumerable<EventCompetitor> AllEventCompetitors()
        {
            return ExpectAllInGroups
                       ? AllCompetitors()
                       : ActiveRaceCompetitors.Where(rc => rc.EventCompetitor != null)
                                              .Select(rc => rc.EventCompetitor);
        }

        /// <summary>
        /// True only when no active non-owner-driver entry has a kart assigned, auto transponders
        /// are off, and every racing competitor has transponder 0.
        /// </summary>
        public virtual bool AllTranspondersUnmapped()
        {
            var transpondersUnmapped = !AutoAssignTx && AllEventCompetitors()
                .Where(x => x.IsRacing)
                .All(c => c.TransponderNumber == 0);

            //Clear ICI to KART! By clearing the ICI first, this proptect against cases where the event is still configured as expecting all 
            // competitors in groups.
            return !ActiveRaceCompetitors.Any(rc =>
                    !rc.IsOwnerDriver
                    && !rc.KartUnassigned
                    && rc.Karts != null
                    && rc.Karts.Any()
                ) 
                && transpondersUnmapped;
        }

        /// <summary>
        /// Sets the start properties directly rather than through SetRaceStartTime, so existing
        /// laps are not re-based. The earliest valid start-loop passing is used.
        /// </summary>
        public virtual void EnsureRaceStartTimestampSet()
        {
            // Only if it hasn't been set, and should always be the first passing
            if (!RaceStartTimestamp.HasValue)
            {
                var passing = PassingCollection.OrderBy(p => p.PrimaryTimestamp).
                    FirstOrDefault(p => p.Loop.IsStart && p.Status == PassingStatus.Valid);

                if (passing != null)
                {
                    RaceStartTimestamp = passing.PrimaryTimestamp.Item1;
                    RaceStartTime = passing.Time;
                }
            }
        }

        /// <summary>
        /// Testers are highlighted when there is more than one group and one is class "T", or when
        /// active competitors span more than two class codes, one of them "T".
        /// </summary>
        public virtual bool ShouldHighlightTesters()
            // Not sure about the grid count, but if there is only one group then there is no T and PT classes
            => (_groups.Count > 1 && Groups.Any(g => g.RaceClass.Code == "T"))
               || (ActiveRaceCompetitors.GroupBy(c => c.RaceClassCode)
                          .ToDictionary(g => g.Key,
                                        g => g))
                 is var gByCc && gByCc.Count > 2 && gByCc.ContainsKey("T"); // must be annoying being a tester ;)

        /// <summary>
        /// Transponders of 0 or below are ignored when looking for duplicates.
        /// </summary>
        public virtual bool HasDuplicateTransponder()
        {
            return ActiveRaceCompetitors.Where(x => x.TransponderNumber > 0).GroupBy(x => x.TransponderNumber).Any(g => g.Count() > 1);
        }

        /// <summary>
        /// Blank competitor numbers are ignored when looking for duplicates.
        /// </summary>
        public virtual bool HasDuplicateNumber()
        {
            return ActiveRaceCompetitors.Where(x => !string.IsNullOrWhiteSpace(x.CompetitorNumber)).GroupBy(x => x.CompetitorNumber).Any(g => g.Count() > 1);
        }
        
        public virtual string GetState()
        {
            return GetState(Status, ActiveRaceCompetitors.Count, ExpectAllInGroups, AutoAssignTx, HasDuplicateTransponder(), HasDuplicateNumber());
        }

        /// <summary>
        /// The state needs to return a status that we'll use to notify the operator of session readyness, and the general state of progress
        /// </summary>
        /// <param name="status">Current status of the session</param>
        /// <param name="competitorCount">Number of race competitors in the session</param>
        /// <param name="expectAllInGroups">Are all competitors expected to be in the session (NOT tx map)</param>
        /// <param name="autoAssignTx">Auto tx?</param>
        /// <param name="hasDuplicateTransponder">Are any transponders duplicated in the session</param>
        /// <param name="hasDuplicateNumber">Are any competitor numbers duplicated in the session</param>
        /// <returns></returns>
        public static string GetState(RaceStatus status, int competitorCount, bool expectAllInGroups, bool autoAssignTx, bool hasDuplicateTransponder, bool hasDuplicateNumber)
        {
            // Checks for a not-started session run in order: an empty grid when nothing is
            // expected or auto-assigned, then duplicate transponders, then duplicate numbers. Any
            // unlisted status returns an empty string.
            switch (status)
            {
                case RaceStatus.NotStarted:
                    if (competitorCount < 1 && !expectAllInGroups && !autoAssignTx)
                    {
                        return "No grid";
                    }
                    if (hasDuplicateTransponder)
                    {
                        return "Duplicate Tx";
                    }
                    if (hasDuplicateNumber)
                    {
                        return "Duplicate Number";
                    }
                    return "Ready";
                case RaceStatus.InProgress:
                    return "Running";
                case RaceStatus.Finished:
                    return "Finished";
                case RaceStatus.RedFlag:
                    return "RedFlag";
                case RaceStatus.ResultConfirmed:
                    return "Issued";

                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Records the competitor's previous first kart, assigns the new kart, and logs the change.
        /// For a competitor that is not a kart competitor, any other active kart competitor already
        /// holding that kart is flagged removed.
        /// </summary>
        public virtual bool AssignKart(RaceCompetitor rc, Kart kart)
        {
            // The previous kart is read before assignment, matched by Id among active entries;
            // null when none is found.
            var currentKart = ActiveRaceCompetitors.Where(x => x.Id == rc.Id)
                .Select(x => x.Karts.FirstOrDefault())
                .FirstOrDefault();

            var result = rc.AssignKarts(kart, Event.RetainKartAcrossSessions, AllowMultipleKartsPerCompetitor);
            _kartAssignmentHistory.Add(new KartAssignmentHistory
                                       {
                                           Session = this,
                                           ChangeTime = DateTime.Now,
                                           NewKart = kart,
                                           OldKart = currentKart,
                                           RaceCompetitor = rc
                                       });

            if (!rc.IsKartCompetitor)
            {
                var oldOwnerKart = ActiveRaceCompetitors.FirstOrDefault(
                    c => c != rc && 
                         c.IsKartCompetitor &&
                         c.Karts.Any(k => k.Id == kart.Id));
                if (oldOwnerKart != null)
                {
                    oldOwnerKart.Removed = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Copies settings, groups, point schemes and qualifying links into a new unsaved session
        /// named with " - copy". Competitors, passings, results, status and race number are not
        /// copied. Groups, tracks and linked sessions are shared references; the duration is
        /// cloned.
        /// </summary>
        public virtual Session Copy()
        {
            var newSession = new Session
                             {
                                 AllCompetitorsQualify = AllCompetitorsQualify,
                                 AutoConfirmResult = AutoConfirmResult,
                                 AutoAssignTx = AutoAssignTx,
                                 NumGridsToPrint = NumGridsToPrint,
                                 NumResultsToPrint = NumResultsToPrint,
                                 NumCompetitorResultsToPrint = NumCompetitorResultsToPrint,
                                 IntermediateResultInterval = IntermediateResultInterval,
                                 AutomaticQualifiers = AutomaticQualifiers,
                                 ChampRound = ChampRound,
                                 Event = Event,
                                 Name = Name + " - copy",
                                 Track = Track,
                                 NumberToQualify = NumberToQualify,
                                 ExpectAllInGroups = ExpectAllInGroups,
                                 GridType = GridType,
                                 NumberToSkip = NumberToSkip,
                                 SplitPointsByClass = SplitPointsByClass,
                                 SplitGridPointsByClass = SplitGridPointsByClass,
                                 SplitGridByClass = SplitGridByClass,
                                 PublishLiveResults = PublishLiveResults,
                                 Repechage = Repechage,
                                 SessionType = SessionType,
                                 Tiebreak = Tiebreak,
                                 GridTiebreak = GridTiebreak,
                                 FirstTimedLapNumber = FirstTimedLapNumber,
                                 AllowMultipleKartsPerCompetitor = AllowMultipleKartsPerCompetitor,
                                 ChampionshipSessionType = ChampionshipSessionType,
                                 DisableWebResults = DisableWebResults,
                                 MergeQualifyingGroups = MergeQualifyingGroups,
                                 Duration = Duration == null ? null : new SessionDuration(Duration.Units, Duration.Time, Duration.Laps),
                                 HideUnknownTxpOnResult = HideUnknownTxpOnResult,
                             };

            // New SessionPointScheme objects are made, but they share the underlying PointScheme.
            foreach (var sps in PointSchemes)
            {
                newSession.PointSchemes.Add(new SessionPointScheme
                {
                    PointScheme = sps.PointScheme,
                    PointSchemeType = sps.PointSchemeType
                });
            }

            foreach (var group in Groups)
            {
                newSession.AddGroup(group);
            }

            foreach (var session in QualifyingSessions)
            {
                newSession.AddQualifyingSession(session);
            }

            foreach (var merge in QualifyingMerges)
            {
                newSession.AddQualifyingMerge(merge);
            }

            return newSession;
        }

        /// <summary>
        /// Whether laps exist is worked out before the kart number is cleared, and the competitor
        /// uses it. Passings are detached from the competitor only when asked.
        /// </summary>
        public virtual (IEnumerable<Passing>, IReadOnlyCollection<Lap>) ClearKartNumber(RaceCompetitor rc, bool unassignPassings)
        {
            var completedLaps = _lapsBycompetitor.Value.GetLapsForCompetitor(rc).Any();
            rc.ClearKartNumber(completedLaps, unassignPassings);
            if(unassignPassings)
            {
                return UnassignPassings(rc);
            }
            return (Array.Empty<Passing>(), Array.Empty<Lap>());
        }

        public virtual (IEnumerable<Passing>, IReadOnlyCollection<Lap>) UnassignKart(RaceCompetitor rc, bool unassignPassings)
        {
            var karts = rc.Karts.Select(k => k.TransponderNumber).ToList();
            // Counts as having laps only when a lap's transponder belongs to one of the
            // competitor's karts.
            var completedLaps = karts.Count > 0 && _lapsBycompetitor.Value.GetLapsForCompetitor(rc).Any(l => karts.Contains(l.Transponder));
            rc.ClearKarts(completedLaps, unassignPassings);
            if (unassignPassings)
            {
                return UnassignPassings(rc);
            }
            return (Array.Empty<Passing>(), Array.Empty<Lap>());
        }

        public virtual (IEnumerable<Passing>, IReadOnlyCollection<Lap>) UnassignPassings(RaceCompetitor raceCompetitor)
        {

            return _lapsBycompetitor.Value.UnassignLaps(raceCompetitor);
        }

        public virtual (IEnumerable<Passing>, IEnumerable<CompetitorLap>, IReadOnlyCollection<Lap>) AssignUnmatchedPassings(Transponder transponder, RaceCompetitor raceCompetitor)
        {
            return UpdateMapping(raceCompetitor, transponder);
        }

        /// <summary>
        /// Marks the transponder's unmatched passings as IgnoreCompetitor, while
        /// IgnoreUnmatchedPassings below uses IgnorePermanently.
        /// </summary>
        public virtual (IEnumerable<Passing>, IReadOnlyCollection<Lap>) IgnoreCompetitorPassings(int transponder)
        {

            return _lapsBycompetitor.Value.IgnoreUnmatchedPassingsForTransponder(transponder, PassingStatus.IgnoreCompetitor);
        }

        public virtual (IEnumerable<Passing>, IReadOnlyCollection<Lap>) IgnoreCompetitorPassings(RaceCompetitor raceCompetitor)
        {
            return _lapsBycompetitor.Value.IgnorePassingsForCompetitor(raceCompetitor, PassingStatus.IgnoreCompetitor);
        }

        public virtual (IEnumerable<Passing>, IReadOnlyCollection<Lap>) IgnoreUnmatchedPassings(int transponder)
        {
            return _lapsBycompetitor.Value.IgnoreUnmatchedPassingsForTransponder(transponder, PassingStatus.IgnorePermanently);
        }

        public virtual (
            IEnumerable<Passing>,
            IEnumerable<CompetitorLap>,
            IReadOnlyCollection<Lap>) SplitPassing(Passing lapToSplit, int splitInto)
        {

            return _lapsBycompetitor.Value.SplitLap(lapToSplit, splitInto);
        }

        public virtual int ResultVersion { get; set; }

        public virtual DateTime? FirstIssued { get; protected set; }

        public virtual DateTime? LastIssued { get; protected set; }

        public virtual int LastIssuedHash { get; set; }

        public virtual DateTime? GridLastGenerated { get; set; }

        public virtual int GridVersion { get; set; }

        public virtual int LastGridHash { get; set; }

        /// <summary>
        /// Fastest best lap among non-excluded starters whose best lap is over 5 seconds;
        /// TimeStamp.Zero when ConfirmedResults is null.
        /// </summary>
        public virtual TimeStamp BestLaptime => 
            ConfirmedResults?.Where(x => x != null && !x.IsExcluded && x.Starter && x.BestLapTime > TimeStamp.FromSeconds(5))
                .OrderBy(x => x.BestLapTime)
                .Select(x => x.BestLapTime)
                .FirstOrDefault() 
            ?? TimeStamp.Zero;

        public virtual DateTime? GetLastIssuedDate()
        {
            // Prefers LastIssued; without it, a confirmed session falls back to LastPrinted, and
            // any other status returns null.
            return LastIssued == null ? Status == RaceStatus.ResultConfirmed ? LastPrinted : null : LastIssued;
        }

        public virtual bool IsOwnerDriver()
        {
            return Groups.Any(g => g.RaceClass.IsOwnerDriver.IsTrue());
        }

        /// <summary>
        /// A finished session always counts as having unissued changes. A confirmed one does only
        /// when an issue hash exists and the current result hash differs from it.
        /// </summary>
        public virtual bool HasUnissuedResultChanges()
        {
            if (Status == RaceStatus.Finished)
            {
                return true;
            }

            if (Status == RaceStatus.ResultConfirmed)
            {
                return
                    LastIssuedHash != 0 &&
                    LastIssuedHash != CalculateResultHash();
            }

            return false;
        }

        public virtual IReadOnlyCollection<CompetitorLap> GetUnmatchedLapsForTransponder(int transponderId, bool includeKartPassings)
        {
            var compLaps = _lapsBycompetitor.Value.GetUnmatchedLapsForTransponder(transponderId, includeKartPassings);
            // A missing entry yields an empty list instead of null.
            return compLaps == null ? new List<CompetitorLap>() : compLaps.Laps;
        }
        
        public virtual Passing GetPassing(long passingId)
        {
            return this.PassingCollection.FirstOrDefault(p => p.Id == passingId);
        }

        public virtual IEnumerable<Passing> GetPassings(ICollection<long> passingIds)
        {
            return this.PassingCollection.Where(passing => passingIds.Contains(passing.Id)).ToList();
        }

        public virtual bool HasRaceLap()
        {
            return _lapsBycompetitor.Value.HasRaceLap();
        }

        public virtual IEnumerable<Passing> FindPassings(IEnumerable<long> passingIds)
        {
            return FindPassings(p => passingIds.Contains(p.Id));
        }

        public virtual IEnumerable<Passing> FindPassings(Func<Passing, bool> filter)
        {
            return this.PassingCollection.Where(filter);
        }

        public virtual TimeStamp? GetLastPassingTimestamp()
        {
            return this.PassingCollection.Select(x => x.PrimaryTimestamp.Item1).OrderByDescending(x => x).FirstOrDefault();
        }
        
        public virtual Passing GetLastStartFinishPassing()
        {
            return this.PassingCollection
                .Where(p => p.Loop != null && p.Loop.IsFinish)
                .OrderByDescending(x => x.PrimaryTimestamp)
                .FirstOrDefault();
        }

        /// <summary>
        /// A passing is a duplicate when transponder, raw timestamp and loop Id all match an
        /// existing one.
        /// </summary>
        public virtual bool IsDuplicate(int tx, RawTimeStamp timeStamp, int loopId)
        {
            return this.PassingCollection.Any(
                x => x.Transponder == tx &&
                     x.PrimaryRawTimestamp.Item1.Equals(timeStamp) &&
                     x.Loop.Id == loopId);
        }

        public virtual Passing GetPreviousPassingForTransponder(int transponderId)
        {
            return this.PassingCollection.GetPreviousPassingForTransponder(transponderId);
        }

        /// <summary>
        /// Sets every InSlow passing back to Valid and returns those together with any further
        /// passings the laps changed.
        /// </summary>
        public virtual (IReadOnlyCollection<Passing>, IReadOnlyCollection<Lap>) ReactivateSlowdownPassings()
        {
            var slowdownPassings = new HashSet<Passing>(this.PassingCollection.Where(p => p.Status == PassingStatus.InSlow));
            var (passings, laps) = _lapsBycompetitor.Value.SetPassingStatus(slowdownPassings, PassingStatus.Valid);
            slowdownPassings.AddRange(passings);
            return (slowdownPassings.ToList().AsReadOnly(), laps);
        }

        public virtual (
            IEnumerable<Passing>, 
            IEnumerable<CompetitorLap>,
            IReadOnlyCollection<Lap>) UpdateMapping(RaceCompetitor raceCompetitor, Transponder transponder)
        {
            return _lapsBycompetitor.Value.UpdateMapping(raceCompetitor, transponder);
        }

        public virtual IReadOnlyCollection<Lap> GetSessionLaps(bool includeIncompleteLaps = false)
        {
            return _lapsBycompetitor.Value.GetSessionLaps(includeIncompleteLaps);
        }

        /// <summary>
        /// Moves a grid slot from one event competitor to another. The old competitor's kart number
        /// and karts are captured and cleared, and the new competitor is found or appended one slot
        /// after the last active grid position. The new competitor then receives the kart number
        /// and first kart, and laps and passings follow.
        /// </summary>
        public virtual (RaceCompetitor, IReadOnlyCollection<Passing>, IReadOnlyCollection<Lap>) SwitchCompetitor(
            RaceCompetitor raceCompetitorToUnassign,
            EventCompetitor eventCompetitorToAssign)
        {
            // hold onto the kart number pending assignment... 
            var existingKartNumber = raceCompetitorToUnassign.KartNumber;
            // Owner-drivers' karts stay with them, so none are carried over.
            var kartsOfUnassignedCompetitor = raceCompetitorToUnassign.IsOwnerDriver ? new List<Kart>() : raceCompetitorToUnassign.Karts.ToList();

            // Clear any kart assigned to the driver being unassigned and remove that kart number... 
            UnassignKart(raceCompetitorToUnassign, false);
            raceCompetitorToUnassign.ClearKarts(false, false);
            raceCompetitorToUnassign.ClearKartNumber(false, false);

            // An existing entry is reused even when it is flagged removed, and is then revived.
            RaceCompetitor rcToAssign =
                RaceCompetitors.FirstOrDefault(rc => rc.EventCompetitorId == eventCompetitorToAssign.Id)
                ?? AddCompetitor(eventCompetitorToAssign, (short)(ActiveRaceCompetitors.Select(x => x.GridPosition).OrderByDescending(x => x).FirstOrDefault() + 1), string.Empty, new string[0], new string[0]);
            rcToAssign.Removed = false;

            if (!string.IsNullOrWhiteSpace(existingKartNumber))
            {
                rcToAssign.SetKartNumber(existingKartNumber, Event.RetainKartAcrossSessions);
            }

            if(kartsOfUnassignedCompetitor.Any())
            {
                AssignKart(rcToAssign, kartsOfUnassignedCompetitor[0]);
            }

            // Laps move only after kart and number transfer, so the new entry holds the karts when
            // its passings are reassigned.
            var (passings, laps) = _lapsBycompetitor.Value.SwitchCompetitor(raceCompetitorToUnassign, rcToAssign);
            return (rcToAssign, passings, laps);
        }

        /// <summary>
        /// Needs the event setting. With no groups the event decides; otherwise at least one group
        /// must use the map.
        /// </summary>
        public virtual bool UseTransponderMap()
        {
            if (this.Event != null && this.Event.UseTransponderMap)
            {
                // Transponder map is applied at a group level
                //  if there are no groups on the session, then the event setting rules
                //    otherwise at least one group on the session must use the transponder map
                return
                    Groups == null || Groups.Count() == 0
                        ? true
                        : Groups.Any(g => g.UseTxMap);
            }

            return false;
        }

        /// <summary>
        /// Clears kart numbers shared by more than one active competitor. Null numbers are grouped
        /// as empty strings, so several competitors without a number are also passed to
        /// ClearKartNumber.
        /// </summary>
        public virtual void ClearDuplicateKartNumbers()
        {
            foreach (var rc in ActiveRaceCompetitors.ToLookup(x => x.KartNumber ?? "")
                .Where(x => x.Count() > 1)
                .SelectMany(x => x))
            {
                rc.ClearKartNumber(false, false);
            }
        }

        public virtual void StoreKartNumbers()
        {
            foreach (RaceCompetitor rc in this.ActiveRaceCompetitors)
            {
                rc.StoreKartNumber();
            }
        }

        public virtual TimeStamp GetCompetitorMedianLaptime(int raceCompetitorId)
        {
            return _lapsBycompetitor.Value.MedianLaptime(raceCompetitorId);
        }

        public virtual TimeStamp GetCompetitorBestLaptime(int raceCompetitorId)
        {
            return _lapsBycompetitor.Value.BestLaptime(raceCompetitorId);
        }
    }
}
