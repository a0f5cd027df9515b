/*
 * Edits one session of an event template, wrapping the SessionTemplateInfo passed to Initialize.
 * Most properties are thin views over that object or its Grid, and each setter writes straight
 * through. Name, type, sequence, session group, point scheme choices and result tiebreaks are held
 * in this class and written back by ToSessionTemplateInfo. Grid getters fall back to defaults when
 * the session has no grid, while grid setters go through the Grid property, which creates one, so
 * only a grid edit adds a grid. OnPreActivate rebuilds the lists that depend on the template's
 * other items and refreshes the view. Callbacks from the caller remove this item or add a copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Caliburn.Micro;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Model;
using ObriNo.UI.CommonViewModels;
using ObriNo.UI.Modules.Timing.Flyouts.Session;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Dto.Template;

namespace ObriNo.UI.Modules.Settings.Templates
{
    /// <summary>
    /// One session of an event template. The name, session type, sequence and session group are
    /// kept here until saved; the other values are read from and written to the session's
    /// template as they are edited. Grid values create the template's grid when first set.
    /// </summary>
    public class TemplateSessionViewModel : TemplateItemViewModelBase
    {
        /// <summary>
        /// _remove receives this view model. _copy receives the separate copy built by Copy.
        /// </summary>
        private readonly Action<ITemplateItemViewModel> _remove;
        private readonly Action<SessionTemplateInfo> _copy;
        /// <summary>
        /// Initialize replaces this with the caller's object, and the pass-through setters then
        /// change that object directly.
        /// </summary>
        private SessionTemplateInfo _session = new SessionTemplateInfo();
        /// <summary>
        /// Names of the other sessions, set in OnPreActivate and used only by the duplicate-name
        /// rule.
        /// </summary>
        private List<string> _otherSessionNames = new List<string>();
        private string _sessionName;
        private SessionTypeInfo _selectedSessionType;
        private double _sequence;
        private string _sessionGroupName;
        /// <summary>
        /// A fixed first entry with a null code. It is shown whenever the stored code matches no
        /// group, and choosing it clears the code.
        /// </summary>
        private readonly CompetitorGroupTemplateViewModel _allGroups = new CompetitorGroupTemplateViewModel(null) { Name = "<all groups>", Code = null };

        public TemplateSessionViewModel(List<SessionTypeInfo> sessionTypes, List<TrackInfo> tracks, List<PointSchemeInfo> pointSchemes,
            List<GridTypeInfo> gridTypes, List<GridTiebreakInfo> gridTiebreaks,
            Action<ITemplateItemViewModel> remove, Action<SessionTemplateInfo> copy)
        {
            SessionTypes = sessionTypes;
            // Tracks, grid types and grid tiebreaks each get a leading entry with no id set. Their
            // getters look up a stored null as id 0, and their setters store any id not above 0 as
            // null.
            Tracks = new[] { new TrackInfo { Name = "<event track>" } }.Concat(tracks).ToList();
            PointSchemes = pointSchemes;
            GridTypes = new[] { new GridTypeInfo { Name = "<none>" } }.Concat(gridTypes).ToList();
            GridTiebreaks = new[] { new GridTiebreakInfo { Name = "<none>" } }.Concat(gridTiebreaks).ToList();
            _remove = remove;
            _copy = copy;
        }

        public List<SessionTypeInfo> SessionTypes { get; }

        public List<TrackInfo> Tracks { get; }

        public List<PointSchemeInfo> PointSchemes { get; }

        public List<GridTypeInfo> GridTypes { get; }

        public List<GridTiebreakInfo> GridTiebreaks { get; }

        public SessionDuration Duration
        {
            // A stored duration that SessionDuration cannot parse reads as null. Setting null
            // clears the value; any other value is stored as its EditValue text.
            get => SessionDuration.TryParse(_session.Duration, out var duration) ? duration : null;
            set => _session.Duration = value?.EditValue;
        }

        /// <summary>
        /// Seven day choices. Id 0 is named "Day 1", and a stored null reads as that day.
        /// </summary>
        public List<SelectionItem> EventDays { get; } = Enumerable.Range(0, 7).Select(d => new SelectionItem { Id = d, Name = "Day " + (d + 1) }).ToList();
        public SelectionItem SelectedEventDay { get => EventDays.FirstOrDefault(d => d.Id == (_session.StartDayOffset ?? 0)); set { if (value != null) _session.StartDayOffset = value.Id; } }
        public TimeSpan? StartTimeOffset { get => _session.StartTimeOffset; set => _session.StartTimeOffset = value; }
        public List<CompetitorGroupTemplateViewModel> CompetitorGroups { get; private set; } = new List<CompetitorGroupTemplateViewModel>();
        /// <summary>
        /// A null or unknown code falls back to the &lt;all groups&gt; entry. Choosing that entry
        /// stores its null code.
        /// </summary>
        public CompetitorGroupTemplateViewModel SelectedCompetitorGroup { get => CompetitorGroups.FirstOrDefault(g => g.Code == _session.CompetitorGroupCode) ?? _allGroups; set { if (value != null) _session.CompetitorGroupCode = value.Code; } }
        public int? CompetitorGroupIndex { get => _session.CompetitorGroupIndex; set => _session.CompetitorGroupIndex = value; }
        public bool AutoAssignTx { get => _session.AutoAssignTx; set => _session.AutoAssignTx = value; }
        public bool SeparateResultByClass { get => _session.SeparateResultsByClass; set => _session.SeparateResultsByClass = value; }
        public bool SplitHeatPointsByClass { get => _session.SplitGridPointsByClass; set => _session.SplitGridPointsByClass = value; }
        public BindableCollection<PointSchemeInfo> SelectedPointSchemes { get; private set; } = new BindableCollection<PointSchemeInfo>();
        public bool SplitPointsByClass { get => _session.SplitPointsByClass; set => _session.SplitPointsByClass = value; }
        public List<PointSchemeInfo> ChampPointSchemes => PointSchemes;
        public BindableCollection<PointSchemeInfo> SelectedChampPointSchemes { get; private set; } = new BindableCollection<PointSchemeInfo>();
        public bool AllCompetitors { get => _session.AllCompetitors; set => _session.AllCompetitors = value; }

        public GridTypeInfo SelectedGridType { get => GridTypes.FirstOrDefault(t => t.GridTypeId == (_session.Grid?.GridTypeId ?? 0)); set { if (value != null) Grid.GridTypeId = value.GridTypeId > 0 ? value.GridTypeId : (int?)null; } }
        /// <summary>
        /// Reads false without a grid; setting it, even to false, creates the grid.
        /// </summary>
        public bool SplitGridByClass { get => _session.Grid?.SplitGridByClass ?? false; set => Grid.SplitGridByClass = value; }

        /// <summary>
        /// The session groups, sessions and merges a grid can be taken from; a merge is chosen on
        /// its own, but both are kept in the grid's group names.
        /// </summary>
        public List<CheckedSelectionItem> QualifyingSessions { get; private set; } = new List<CheckedSelectionItem>();
        public GridTiebreakInfo SelectedGridTiebreak { get => GridTiebreaks.FirstOrDefault(t => t.TiebreakId == (_session.Grid?.TiebreakId ?? 0)); set { if (value != null) Grid.TiebreakId = value.TiebreakId > 0 ? value.TiebreakId : (int?)null; } }
        public List<string> QualifyingMerges { get; private set; } = new List<string>();

        public string SelectedQualifyingMerge
        {
            get => QualifyingMerges.FirstOrDefault(GroupNames.Contains) ?? QualifyingMerges.FirstOrDefault();
            set
            {
                if (value != null)
                {
                    Grid.GroupNames = GroupNames.Except(QualifyingMerges).Concat(QualifyingMerges.Skip(1).Where(m => m == value)).ToArray();
                }
            }
        }

        /// <summary>
        /// Uses comma-separated text in both directions. " A, ,B " is stored as ["A", "B"] and
        /// shown as "A,B", and null text stores an empty array.
        /// </summary>
        public string MergeGroups { get => string.Join(",", _session.MergeGroups ?? new string[0]); set => _session.MergeGroups = (value ?? "").Split(',').Select(g => g.Trim()).Where(g => g != "").ToArray(); }
        public List<string> RepechargeSessions { get; private set; } = new List<string>();
        public string SelectedRepechargeSession { get => _session.Repecharge ?? RepechargeSessions.FirstOrDefault(); set { if (value != null) _session.Repecharge = value == RepechargeSessions.FirstOrDefault() ? null : value; } }
        public int Promote { get => _session.Promote; set => _session.Promote = value; }
        public double? AutoQualifiers { get => _session.AutoQualifiers; set => _session.AutoQualifiers = value; }
        /// <summary>
        /// Without a grid these read false or null; setting either one creates the grid.
        /// </summary>
        public bool ReverseAll { get => _session.Grid?.Reverse ?? false; set => Grid.Reverse = value; }
        public int? ReverseTop { get => _session.Grid?.ReverseTop; set => Grid.ReverseTop = value; }
        public int? Skip { get => _session.Skip; set => _session.Skip = value; }
        public List<EnumItemViewModel<CalculatedGridTypeOptionsViewModel.NthCompetitorSelection>> NthCompetitorSelections { get; } = EnumItemViewModel.All<CalculatedGridTypeOptionsViewModel.NthCompetitorSelection>();
        /// <summary>
        /// The enum item is matched by its integer value against SelectNthDriver, and a stored null
        /// reads as 1.
        /// </summary>
        public EnumItemViewModel<CalculatedGridTypeOptionsViewModel.NthCompetitorSelection> SelectedNthCompetitorSelection { get => NthCompetitorSelections.FirstOrDefault(n => (int)n.Item == (_session.Grid?.SelectNthDriver ?? 1)); set { if (value != null) Grid.SelectNthDriver = (int)value.Item; } }
        /// <summary>
        /// Ids run from 0 to 8, each named by ToPosition of x + 1, so id 0 is the first position. A
        /// stored null offset reads as id 0.
        /// </summary>
        public List<SelectionItem> NthCompetitorStartPoints { get; } = Enumerable.Range(0, 9).Select(x => new SelectionItem { Id = x, Name = (x + 1).ToPosition() }).ToList();
        public SelectionItem SelectedNthCompetitorStartPoint { get => NthCompetitorStartPoints.FirstOrDefault(p => p.Id == (_session.Grid?.SelectNthOffset ?? 0)); set { if (value != null) Grid.SelectNthOffset = value.Id; } }
        public List<EnumItemViewModel<GridOption>> GridOptions { get; } = EnumItemViewModel.All<GridOption>();
        public EnumItemViewModel<GridOption> SelectedGridOption { get => GridOptions.FirstOrDefault(o => o.Item == (_session.Grid?.GridOption ?? GridOption.None)); set { if (value != null) Grid.GridOption = value.Item; } }

        /// <summary>
        /// Null until Initialize. ToSessionTemplateInfo reads it, so Initialize must come first.
        /// </summary>
        public ResultTiebreaksViewModel ResultTiebreaks { get; private set; }
        public int NumberOfGridSheets { get => _session.GridCopies; set => _session.GridCopies = value; }
        public int NumberOfResults { get => _session.ResultCopies; set => _session.ResultCopies = value; }
        public int NumberOfCompetitorResults { get => _session.CompetitorResultCopies; set => _session.CompetitorResultCopies = value; }
        public string GridKey { get => _session.GridKey; set => _session.GridKey = value; }
        public int? MinCompetitorsThreshold { get => _session.MinCompetitorsThreshold; set => _session.MinCompetitorsThreshold = value; }
        public int? MinGroups { get => _session.MinGroups; set => _session.MinGroups = value; }
        /// <summary>
        /// The "&lt;event track&gt;" entry matches a stored null track, and choosing it stores
        /// null.
        /// </summary>
        public TrackInfo SelectedTrack { get => Tracks.FirstOrDefault(t => t.TrackId == (_session.TrackId ?? 0)); set { if (value != null) _session.TrackId = value.TrackId > 0 ? value.TrackId : (int?)null; } }
        public List<EnumItemViewModel<ChampionshipSessionType>> ChampSessionTypes { get; } = EnumItemViewModel.All<ChampionshipSessionType>();
        /// <summary>
        /// A stored null reads as ChampionshipSessionType.None.
        /// </summary>
        public EnumItemViewModel<ChampionshipSessionType> SelectedChampSessionType { get => ChampSessionTypes.FirstOrDefault(t => t.Item == (_session.ChampSessionTypeId ?? ChampionshipSessionType.None)); set { if (value != null) _session.ChampSessionTypeId = value.Item; } }
        public int? NumberOfLapsToCountForAverageLapTime { get => _session.NumberOfLapsToCountForAverageLapTime; set => _session.NumberOfLapsToCountForAverageLapTime = value; }

        /// <summary>
        /// Creates an empty grid with an empty group list on first use and stores it on the
        /// session, so every setter has a grid to write to.
        /// </summary>
        private SessionTemplateGrid Grid => _session.Grid ?? (_session.Grid = new SessionTemplateGrid { GroupNames = new string[0] });

        /// <summary>
        /// Never creates a grid; a missing grid or a null list reads as no names.
        /// </summary>
        private string[] GroupNames => _session.Grid?.GroupNames ?? new string[0];

        public override string Name => SessionName;

        /// <summary>
        /// Unlike a merge's, the sequence can be edited here and is saved by ToSessionTemplateInfo.
        /// </summary>
        public override double ItemSequence => Sequence;

        public string SessionName
        {
            get => _sessionName;
            set => Set(ref _sessionName, value);
        }

        public SessionTypeInfo SelectedSessionType
        {
            get => _selectedSessionType;
            set => Set(ref _selectedSessionType, value);
        }

        public double Sequence
        {
            get => _sequence;
            set => Set(ref _sequence, value);
        }

        public string SessionGroupName
        {
            get => _sessionGroupName;
            set => Set(ref _sessionGroupName, value);
        }

        public void Initialize(SessionTemplateInfo session, double sequence, List<string> otherSessionNames,
            List<CompetitorGroupTemplateViewModel> competitorGroups, List<string> sessionGroups, List<string> mergeNames)
        {
            _session = session;
            SessionName = session.Name;
            Sequence = sequence;
            SessionGroupName = session.Group;
            // An unknown session type id leaves the type null, which the session-type rule
            // reports.
            SelectedSessionType = SessionTypes.FirstOrDefault(t => t.SessionTypeId == session.SessionTypeId);
            SelectedPointSchemes = new BindableCollection<PointSchemeInfo>(PointSchemes.Where(p => session.PointsSchemeIds?.Contains(p.PointSchemeId) == true));
            SelectedChampPointSchemes = new BindableCollection<PointSchemeInfo>(PointSchemes.Where(p => session.ChampPointsSchemeIds?.Contains(p.PointSchemeId) == true));
            ResultTiebreaks = new ResultTiebreaksViewModel(GridTiebreaks.Skip(1), session.ResultTiebreak1Id, session.ResultTiebreak2Id, session.ResultTiebreak3Id);
            PreActivate(otherSessionNames, competitorGroups, sessionGroups, mergeNames);
        }

        /// <summary>
        /// The loaded template with the edited values written over it.
        /// </summary>
        public SessionTemplateInfo ToSessionTemplateInfo()
        {
            // Writes the held values into _session and returns that same object.
            _session.Name = SessionName;
            _session.Sequence = Sequence;
            _session.Group = SessionGroupName;
            // With no type chosen, the loaded SessionTypeId is kept.
            if (SelectedSessionType != null)
            {
                _session.SessionTypeId = SelectedSessionType.SessionTypeId;
            }

            if (_session.Grid != null)
            {
                // The service reads the merge groups into the session and saves them from its grid.
                _session.Grid.MergeGroups = _session.MergeGroups;
            }

            // Unlike a merge, which keeps only the first, a session saves every chosen heat
            // scheme.
            _session.PointsSchemeIds = SelectedPointSchemes.Select(p => p.PointSchemeId).ToArray();
            _session.ChampPointsSchemeIds = SelectedChampPointSchemes.Select(p => p.PointSchemeId).ToArray();
            // Ids is read at indexes 0 to 2, one per result tiebreak slot in order.
            var tiebreakIds = ResultTiebreaks.Ids;
            _session.ResultTiebreak1Id = tiebreakIds[0];
            _session.ResultTiebreak2Id = tiebreakIds[1];
            _session.ResultTiebreak3Id = tiebreakIds[2];
            return _session;
        }

        public void Remove()
        {
            _remove(this);
        }

        /// <summary>
        /// Adds a copy of this session, named as a copy, to the template.
        /// </summary>
        public void Copy()
        {
            // A JSON round trip gives a copy that shares no objects with this session. Calling
            // ToSessionTemplateInfo first also writes the held edits into this session.
            var copy = (SessionTemplateInfo)Newtonsoft.Json.JsonConvert.DeserializeObject(
                Newtonsoft.Json.JsonConvert.SerializeObject(ToSessionTemplateInfo()), typeof(SessionTemplateInfo));
            // For example, "Heat 1" becomes "Heat 1 copy".
            copy.Name = SessionName + " copy";
            // The copy carries no sequence, so it does not take over this session's value.
            copy.Sequence = null;
            _copy(copy);
        }

        /// <summary>
        /// Each rule returns an error message, or null when the value passes. A name is rejected
        /// when it is blank or equal to one of the other session names.
        /// </summary>
        protected override Dictionary<string, Func<string>> BuildValidators()
        {
            return new Dictionary<string, Func<string>>
            {
                {
                    nameof(SessionName), () => string.IsNullOrWhiteSpace(SessionName)
                        ? "A session name is required"
                        : _otherSessionNames.Contains(SessionName) ? "Another session has this name" : null
                },
                { nameof(SelectedSessionType), () => SelectedSessionType == null ? "A session type is required" : null }
            };
        }

        /// <summary>
        /// Takes the current names and groups of the template's other items and rebuilds every list
        /// that depends on them.
        /// </summary>
        protected override void OnPreActivate(List<string> otherSessionNames, List<CompetitorGroupTemplateViewModel> competitorGroups,
            List<string> sessionGroups, List<string> mergeNames)
        {
            // A null list becomes empty, so the duplicate-name rule and the repechage list never
            // see null.
            _otherSessionNames = otherSessionNames ?? new List<string>();
            // <all groups> always comes first, followed by the competitor groups passed in.
            CompetitorGroups = new[] { _allGroups }.Concat(competitorGroups ?? new List<CompetitorGroupTemplateViewModel>()).ToList();
            // The tick list holds session groups, then other sessions. Merges are offered
            // separately through QualifyingMerges, but both end up in the grid's group names.
            // Reading uses GroupNames, which creates no grid, while ticking writes through Grid,
            // which does.
            QualifyingSessions = NameSelections((sessionGroups ?? new List<string>()).Concat(_otherSessionNames), () => GroupNames, names => Grid.GroupNames = names);
            QualifyingMerges = new[] { "<none>" }.Concat(mergeNames ?? new List<string>()).ToList();
            RepechargeSessions = new[] { "<none>" }.Concat(_otherSessionNames).ToList();
            // The lists are new for each activation, so the view reads every value again.
            Refresh();
        }

        /// <summary>
        /// A tick box for each name, ticked when it is among the chosen names; ticking one adds it
        /// to them or takes it out, leaving the others as they are.
        /// </summary>
        internal static List<CheckedSelectionItem> NameSelections(IEnumerable<string> names, Func<string[]> chosen, Action<string[]> choose)
        {
            // Blank names and repeats are dropped. Each item reads the chosen names when built and
            // again on every change, so ticks made through other items are kept. For example, with
            // {A} chosen, ticking B gives {A, B}, and then unticking A gives {B}.
            return names.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().Select(n => new CheckedSelectionItem
            {
                Name = n,
                Selected = chosen().Contains(n),
                SelectedChanged = on => choose(chosen().Where(c => c != n).Concat(on ? new[] { n } : new string[0]).ToArray())
            }).ToList();
        }
    }
}
