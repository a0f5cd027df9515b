/*
 * Edits one merge of an event template. Initialize hands in a MergeTemplateInfo that is held in
 * _merge. Most properties read and write that object directly, while the name, merge type and
 * point scheme choices are kept in this class until ToMergeTemplateInfo writes them back. The
 * caller supplies the lookup lists and two callbacks: one removes this item and one adds a copy of
 * its data. Initialize ends with PreActivate, which receives the same name lists that
 * OnPreActivate takes. OnPreActivate records the other merge names for the duplicate check and
 * rebuilds the tick list of sources the merge is made of. Each of the three tiebreak slots is
 * rebuilt as a new object whenever its tiebreak or its application changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Caliburn.Micro;
using ObriNo.Core.Enums;
using ObriNo.UI.CommonViewModels;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Dto.Template;

namespace ObriNo.UI.Modules.Settings.Templates
{
    /// <summary>
    /// One merge of an event template. The name, merge type and point schemes are kept here until
    /// saved; the other values are read from and written to the merge's template as they are
    /// edited.
    /// </summary>
    public class TemplateMergeViewModel : TemplateItemViewModelBase
    {
        /// <summary>
        /// Fixed at construction and returned as ItemSequence; unlike a session's sequence, it has
        /// no setter here.
        /// </summary>
        private readonly double _sequence;
        /// <summary>
        /// _remove receives this view model. _copy receives a separate copy of the merge data built
        /// by Copy.
        /// </summary>
        private readonly Action<ITemplateItemViewModel> _remove;
        private readonly Action<MergeTemplateInfo> _copy;
        /// <summary>
        /// Initialize replaces this with the caller's object. The pass-through setters then edit
        /// that same instance, so the caller's template changes as the user edits.
        /// </summary>
        private MergeTemplateInfo _merge = new MergeTemplateInfo();
        /// <summary>
        /// Names of the other merges, set in OnPreActivate and used only by the duplicate-name
        /// rule.
        /// </summary>
        private List<string> _otherMergeNames = new List<string>();
        private string _mergeName;
        private MergeTypeInfo _selectedMergeType;

        public TemplateMergeViewModel(double sequence, List<MergeTypeInfo> mergeTypes, List<MergeTiebreakInfo> mergeTiebreaks,
            List<PointSchemeInfo> pointSchemes, Action<ITemplateItemViewModel> remove, Action<MergeTemplateInfo> copy)
        {
            _sequence = sequence;
            MergeTypes = mergeTypes;
            MergeTiebreaks = new[] { new MergeTiebreakInfo { MergeTiebreakId = -1, MergeTiebreakName = "<none>" } }.Concat(mergeTiebreaks).ToList();
            PointSchemes = pointSchemes;
            _remove = remove;
            _copy = copy;
        }

        public List<MergeTypeInfo> MergeTypes { get; }

        public List<MergeTiebreakInfo> MergeTiebreaks { get; }

        public List<PointSchemeInfo> PointSchemes { get; }

        public List<EnumItemViewModel<MergeGrouping>> MergeGroupings { get; } = EnumItemViewModel.All<MergeGrouping>();
        /// <summary>
        /// Each getter finds the item that matches the stored value. A null from the view, as
        /// happens when a list is reset, is ignored rather than written.
        /// </summary>
        public EnumItemViewModel<MergeGrouping> SelectedMergeGrouping { get => MergeGroupings.FirstOrDefault(g => g.Item == _merge.MergeOn); set { if (value != null) _merge.MergeOn = value.Item; } }
        public List<EnumItemViewModel<MergeOptions>> MergeOptions { get; } = EnumItemViewModel.All<MergeOptions>();
        public EnumItemViewModel<MergeOptions> SelectedMergeOption { get => MergeOptions.FirstOrDefault(o => o.Item == _merge.MergeOption); set { if (value != null) _merge.MergeOption = value.Item; } }
        public int ScoresToCount { get => _merge.ScoresToCount; set => _merge.ScoresToCount = value; }

        public List<EnumItemViewModel<MergeTiebreakApplication>> TiebreakApplications { get; } = EnumItemViewModel.All<MergeTiebreakApplication>();
        /// <summary>
        /// Both setters of a slot build a new MergeTiebreakTemplateInfo from the current one, so
        /// changing either value replaces the slot's object instead of editing it.
        /// </summary>
        public MergeTiebreakInfo SelectedMergeTiebreak { get => TiebreakOf(_merge.MergeTiebreak); set => _merge.MergeTiebreak = WithTiebreak(value, _merge.MergeTiebreak); }
        public EnumItemViewModel<MergeTiebreakApplication> SelectedTiebreakApplication { get => ApplicationOf(_merge.MergeTiebreak); set => _merge.MergeTiebreak = WithApplication(value, _merge.MergeTiebreak); }
        /// <summary>
        /// The second and third slots bind to the same shared lists under their own property names.
        /// </summary>
        public List<MergeTiebreakInfo> Merge2Tiebreak => MergeTiebreaks;
        public MergeTiebreakInfo SelectedMerge2Tiebreak { get => TiebreakOf(_merge.MergeTiebreak2); set => _merge.MergeTiebreak2 = WithTiebreak(value, _merge.MergeTiebreak2); }
        public List<EnumItemViewModel<MergeTiebreakApplication>> Tiebreak2Application => TiebreakApplications;
        public EnumItemViewModel<MergeTiebreakApplication> SelectedTiebreak2Application { get => ApplicationOf(_merge.MergeTiebreak2); set => _merge.MergeTiebreak2 = WithApplication(value, _merge.MergeTiebreak2); }
        public List<MergeTiebreakInfo> Merge3Tiebreak => MergeTiebreaks;
        public MergeTiebreakInfo SelectedMerge3Tiebreak { get => TiebreakOf(_merge.MergeTiebreak3); set => _merge.MergeTiebreak3 = WithTiebreak(value, _merge.MergeTiebreak3); }
        public List<EnumItemViewModel<MergeTiebreakApplication>> Tiebreak3Application => TiebreakApplications;
        public EnumItemViewModel<MergeTiebreakApplication> SelectedTiebreak3Application { get => ApplicationOf(_merge.MergeTiebreak3); set => _merge.MergeTiebreak3 = WithApplication(value, _merge.MergeTiebreak3); }

        /// <summary>
        /// The merge takes one heat point scheme: the first chosen.
        /// </summary>
        public BindableCollection<PointSchemeInfo> SelectedPointSchemes { get; private set; } = new BindableCollection<PointSchemeInfo>();
        /// <summary>
        /// The same list as PointSchemes, under the name that the championship choice binds to.
        /// </summary>
        public List<PointSchemeInfo> ChampPointSchemes => PointSchemes;
        public BindableCollection<PointSchemeInfo> SelectedChampPointSchemes { get; private set; } = new BindableCollection<PointSchemeInfo>();

        /// <summary>
        /// The session groups, sessions and other merges the merge is made of.
        /// </summary>
        public List<CheckedSelectionItem> QualifyingSessions { get; private set; } = new List<CheckedSelectionItem>();
        public bool ResultsByClass { get => _merge.SplitByClass; set => _merge.SplitByClass = value; }
        public bool ResultsBySubClass { get => _merge.SplitBySubClass; set => _merge.SplitBySubClass = value; }
        /// <summary>
        /// Offers 0 and 2 to 10 groups; 1 is left out. For example, n = 3 is named "A,B,C" and n =
        /// 0 is named "No groups".
        /// </summary>
        public List<SelectionItem> QualifingGroups { get; } = Enumerable.Range(0, 11).Where(n => n != 1)
            .Select(n => new SelectionItem { Id = n, Name = n == 0 ? "No groups" : string.Join(",", "ABCDEFGHIJ".Take(n)) }).ToList();
        /// <summary>
        /// A stored null reads as the "No groups" item, and choosing that item stores null rather
        /// than 0.
        /// </summary>
        public SelectionItem SelectedQualifingGroup { get => QualifingGroups.FirstOrDefault(g => g.Id == (_merge.NumberOfGroups ?? 0)); set { if (value != null) _merge.NumberOfGroups = value.Id > 0 ? value.Id : (int?)null; } }
        public List<EnumItemViewModel<GridOption>> DefaultBestLaptimeOptions { get; } = EnumItemViewModel.All<GridOption>();
        /// <summary>
        /// A stored null reads as GridOption.None, but choosing None stores None as a value.
        /// </summary>
        public EnumItemViewModel<GridOption> SelectedDefaultBestLaptimeOption { get => DefaultBestLaptimeOptions.FirstOrDefault(o => o.Item == (_merge.DefaultBestLaptimeOption ?? GridOption.None)); set { if (value != null) _merge.DefaultBestLaptimeOption = value.Item; } }
        public string ChampSessionTypeCode { get => _merge.ChampSessionTypeCode; set => _merge.ChampSessionTypeCode = value; }
        public List<EnumItemViewModel<MergeBreakdownOption>> BreakdownOptions { get; } = EnumItemViewModel.All<MergeBreakdownOption>();
        public EnumItemViewModel<MergeBreakdownOption> SelectedBreakdownOption { get => BreakdownOptions.FirstOrDefault(o => o.Item == _merge.BreakdownOption); set { if (value != null) _merge.BreakdownOption = value.Item; } }
        public bool PublishAsLeaderboard { get => _merge.PublishAsLeaderboard; set => _merge.PublishAsLeaderboard = value; }
        public bool PlaceNonStartersAtBack { get => _merge.PlaceNonStartersAtBack; set => _merge.PlaceNonStartersAtBack = value; }

        private MergeTiebreakInfo TiebreakOf(MergeTiebreakTemplateInfo tiebreak) => MergeTiebreaks.FirstOrDefault(t => t.MergeTiebreakId == (tiebreak?.TiebreakId ?? -1));

        /// <summary>
        /// An empty slot shows NotDropped, the same default that WithTiebreak gives a newly filled
        /// slot.
        /// </summary>
        private EnumItemViewModel<MergeTiebreakApplication> ApplicationOf(MergeTiebreakTemplateInfo tiebreak) =>
            TiebreakApplications.FirstOrDefault(a => a.Item == (tiebreak?.AppliesTo ?? MergeTiebreakApplication.NotDropped));

        /// <summary>
        /// None takes the tiebreak away; another keeps what it applies to, not dropped for a new one.
        /// </summary>
        private static MergeTiebreakTemplateInfo WithTiebreak(MergeTiebreakInfo value, MergeTiebreakTemplateInfo tiebreak) =>
            value == null ? tiebreak : value.MergeTiebreakId < 1 ? null
                : new MergeTiebreakTemplateInfo { TiebreakId = value.MergeTiebreakId, AppliesTo = tiebreak?.AppliesTo ?? MergeTiebreakApplication.NotDropped };

        /// <summary>
        /// An application can only be set on a filled slot; if the slot is null it stays null and
        /// the choice is dropped. For example, {TiebreakId 4, NotDropped} with a new application
        /// becomes {4, new application}.
        /// </summary>
        private static MergeTiebreakTemplateInfo WithApplication(EnumItemViewModel<MergeTiebreakApplication> value, MergeTiebreakTemplateInfo tiebreak) =>
            value == null || tiebreak == null ? tiebreak : new MergeTiebreakTemplateInfo { TiebreakId = tiebreak.TiebreakId, AppliesTo = value.Item };

        /// <summary>
        /// The item's name always follows MergeName.
        /// </summary>
        public override string Name => MergeName;

        public override double ItemSequence => _sequence;

        /// <summary>
        /// MergeName and SelectedMergeType are the two values checked by BuildValidators.
        /// </summary>
        public string MergeName
        {
            get => _mergeName;
            set => Set(ref _mergeName, value);
        }

        public MergeTypeInfo SelectedMergeType
        {
            get => _selectedMergeType;
            set => Set(ref _selectedMergeType, value);
        }

        /// <summary>
        /// Must run before the view is used. It swaps in the caller's merge, loads the held values
        /// from it, selects the heat schemes whose id equals PointsSchemeId, and selects no
        /// championship schemes when their id list is null.
        /// </summary>
        public void Initialize(MergeTemplateInfo merge, List<string> sessionNames, List<string> sessionGroups, List<string> otherMergeNames)
        {
            _merge = merge;
            MergeName = merge.Name;
            // An unknown MergeTypeId leaves the type null, which the merge-type rule reports.
            SelectedMergeType = MergeTypes.FirstOrDefault(t => t.MergeTypeId == merge.MergeTypeId);
            SelectedPointSchemes = new BindableCollection<PointSchemeInfo>(PointSchemes.Where(p => p.PointSchemeId == merge.PointsSchemeId));
            SelectedChampPointSchemes = new BindableCollection<PointSchemeInfo>(PointSchemes.Where(p => merge.ChampPointsSchemeIds?.Contains(p.PointSchemeId) == true));
            PreActivate(sessionNames, null, sessionGroups, otherMergeNames);
        }

        /// <summary>
        /// The loaded template with the edited values written over it.
        /// </summary>
        public MergeTemplateInfo ToMergeTemplateInfo()
        {
            // Writes the held values into _merge and returns that same instance, so the caller
            // gets the object the pass-through properties were editing.
            _merge.Name = MergeName;
            // With no type chosen, the loaded MergeTypeId is kept.
            if (SelectedMergeType != null)
            {
                _merge.MergeTypeId = SelectedMergeType.MergeTypeId;
            }

            // Only the first chosen heat scheme is saved; with none chosen, null is stored.
            _merge.PointsSchemeId = SelectedPointSchemes.FirstOrDefault()?.PointSchemeId;
            _merge.ChampPointsSchemeIds = SelectedChampPointSchemes.Select(p => p.PointSchemeId).ToArray();

            return _merge;
        }

        public void Remove()
        {
            _remove(this);
        }

        /// <summary>
        /// Adds a copy of this merge, named as a copy, to the template.
        /// </summary>
        public void Copy()
        {
            // A JSON round trip gives a copy that shares no objects with this merge. Calling
            // ToMergeTemplateInfo first also writes the held edits into this merge.
            var copy = (MergeTemplateInfo)Newtonsoft.Json.JsonConvert.DeserializeObject(
                Newtonsoft.Json.JsonConvert.SerializeObject(ToMergeTemplateInfo()), typeof(MergeTemplateInfo));
            // For example, "Final" becomes "Final copy".
            copy.Name = MergeName + " copy";
            _copy(copy);
        }

        /// <summary>
        /// Each rule returns an error message, or null when the value passes. A name is rejected
        /// when it is blank or equal to one of the other merge names.
        /// </summary>
        protected override Dictionary<string, Func<string>> BuildValidators()
        {
            return new Dictionary<string, Func<string>>
            {
                {
                    nameof(MergeName), () => string.IsNullOrWhiteSpace(MergeName)
                        ? "A merge name is required"
                        : _otherMergeNames.Contains(MergeName) ? "Another merge has this name" : null
                },
                { nameof(SelectedMergeType), () => SelectedMergeType == null ? "A merge type is required" : null }
            };
        }

        /// <summary>
        /// Takes the current names of the template's other items and rebuilds everything that
        /// depends on them.
        /// </summary>
        protected override void OnPreActivate(List<string> otherSessionNames, List<CompetitorGroupTemplateViewModel> competitorGroups,
            List<string> sessionGroups, List<string> mergeNames)
        {
            // A null list becomes empty, so the duplicate-name rule can always call Contains.
            _otherMergeNames = mergeNames ?? new List<string>();
            // Sources are listed in order: session groups, then other sessions, then other merges,
            // without blanks or repeats. Ticking one edits GroupNames on _merge, and a null
            // GroupNames counts as nothing chosen.
            QualifyingSessions = TemplateSessionViewModel.NameSelections((sessionGroups ?? new List<string>()).Concat(otherSessionNames ?? new List<string>()).Concat(_otherMergeNames),
                () => _merge.GroupNames ?? new string[0], names => _merge.GroupNames = names);
            // The list is new for each activation, so the view reads every value again.
            Refresh();
        }
    }
}
