/*
 * View model for the options of a calculated grid type in a session flyout. The constructor builds
 * the option lists and preselects each value from the session's stored GridType, falling back to
 * the first entry. IsDirty compares the current selections with that stored GridType, IsValid
 * checks the qualifying-position and tiebreak settings, and SaveChanges writes every option into
 * UpdateSessionParams. The every-Nth selection and its start-point list are linked: changing the
 * selection refills the start points through FilterStartPoints. That collection must therefore
 * exist before the selection is first assigned.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.UI.CommonViewModels;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto;
using Caliburn.Micro;

namespace ObriNo.UI.Modules.Timing.Flyouts.Session
{
    public class CalculatedGridTypeOptionsViewModel : GridTypeOptionsViewModelBase
    {
        private readonly bool _showAvailableQualifyingSessions;
        private GridTiebreakInfo _selectedTiebreak;
        private SelectionItem<NthCompetitorSelection> _selectedNthCompetitorSelection;
        private SelectionItem<int> _selectedNthCompetitorStartPoint;
        private EnumItemViewModel<GridOption> _selectedGridOption;
        /// <summary>
        /// All nine start offsets, 0 to 8. The bound NthCompetitorStartPoints only ever holds a
        /// leading slice of this list.
        /// </summary>
        private readonly List<SelectionItem<int>> _allNthStartPoints;

        public CalculatedGridTypeOptionsViewModel(SessionInfo session, 
            IEnumerable<SessionListInfo> allSessions,
            int gridTypeId,
            Func<SessionListInfo, bool> qualifyingSessionSelector, 
            bool showSessionSelection,
            IEnumerable<GridTiebreakInfo> tiebreaks,
            IEnumerable<SessionListInfo> qualifyingSessions, 
            bool allowMultipleSelectedSessions) 
            : base(session, allSessions, gridTypeId, qualifyingSessionSelector, qualifyingSessions, allowMultipleSelectedSessions)
        {
            _showAvailableQualifyingSessions = showSessionSelection;

            // Materialized once, so ShowTiebreakPanel, IsDirty and IsValid all test the same list.
            // When the tiebreak list is empty, SelectedTiebreak ends up null.
            Tiebreaks = tiebreaks.ToList();

            // Picks the stored tiebreak id when it is listed, otherwise the first tiebreak.
            SelectedTiebreak = Tiebreaks.FirstOrDefault(x => session.GridType != null && x.TiebreakId == session.GridType.GridTiebreakId)
                ?? Tiebreaks.FirstOrDefault();

            // One entry per enum value, whose Id is the numeric value 1 to 9. That Id is what
            // IsDirty compares and SaveChanges stores as SelectEveryNthDriver.
            NthCompetitorSelections = new BindableCollection<SelectionItem<NthCompetitorSelection>>(Enum.GetValues(typeof(NthCompetitorSelection))
                .Cast<NthCompetitorSelection>()
                .Select(x => new SelectionItem<NthCompetitorSelection>
                {
                    Id = (int)x,
                    Item = x,
                    Name = x.Description()
                }));

            // Id and Item are the zero-based offset, while the name is built from the one-based
            // position passed to ToPosition.
            _allNthStartPoints = Enumerable.Range(0, 9).Select(x => new SelectionItem<int>
            {
                Id = x,
                Item = x,
                Name = (x+1).ToPosition()
            }).ToList();

            // Must be created before the next assignment, because that setter runs
            // FilterStartPoints, which clears and fills this collection.
            NthCompetitorStartPoints = new BindableCollection<SelectionItem<int>>();

            // When no stored value matches, this falls back to All. For All, FilterStartPoints
            // offers only offset 0.
            SelectedNthCompetitorSelection = NthCompetitorSelections.FirstOrDefault(x => session.GridType != null &&
                x.Id == session.GridType.SelectEveryNthDriver) ?? NthCompetitorSelections.First();

            // At this point the list is already filtered to the chosen step. For example, with
            // every 3rd and a stored SelectOffset of 5, only ids 0 to 2 exist, so no entry matches
            // and offset 0 is selected.
            SelectedNthCompetitorStartPoint = NthCompetitorStartPoints.FirstOrDefault(x => session.GridType != null &&
                x.Id == session.GridType.SelectOffset) ?? NthCompetitorStartPoints.First();

            GridOptions = new BindableCollection<EnumItemViewModel<GridOption>>(Enum.GetValues(typeof(GridOption))
                .Cast<GridOption>().Select(x => new EnumItemViewModel<GridOption>(x)));

            SelectedGridOption = GridOptions.FirstOrDefault(x => session.GridType != null &&
                x.Item == session.GridType.GridOption) ?? GridOptions.FirstOrDefault();
        }

        public bool ShowAvailableQualifyingSessions => _showAvailableQualifyingSessions;

        public IEnumerable<GridTiebreakInfo> Tiebreaks { get; private set; }

        public bool ShowTiebreakPanel => Tiebreaks.Any();

        public GridTiebreakInfo SelectedTiebreak
        {
            get { return _selectedTiebreak; }
            set
            {
                // After storing the value, OnValueChanged from the base class is also called. This
                // happens for every assignment, including the one in the constructor.
                Set(ref _selectedTiebreak, value);

                OnValueChanged();
            }
        }

        /// <summary>
        /// Returns false when the session has no stored GridType, so a session without one never
        /// reports changes. Otherwise it returns true at the first option that differs from the
        /// stored value.
        /// </summary>
        public override bool IsDirty()
        {
            var session = Session.GridType;

            if (session == null)
            {
                return false;
            }

            if (ShowTiebreakPanel)
            {
                // A null selection counts as tiebreak id 0, the same value SaveChanges writes. The
                // tiebreak is only compared when the tiebreak panel is shown.
                if ((SelectedTiebreak == null ? 0 : SelectedTiebreak.TiebreakId) != Session.GridType.GridTiebreakId)
                {
                    return true;
                }
            }

            if (!AllQualify.Equals(session.AllQualify))
            {
                return true;
            }

            if (FromPosition != session.FromPosition)
            {
                return true;
            }

            if (ToPosition != session.ToPosition)
            {
                return true;
            }

            // The repechage session is only compared when one is selected, so clearing the
            // selection alone does not make the view dirty.
            if (SelectedRepechargeSession != null && SelectedRepechargeSession.Id != session.RepechargeSessionId)
            {
                return true;
            }
            // A stored null NumberToPromote is compared as 0.
            if (NumberToPromote != session.NumberToPromote.GetValueOrDefault())
            {
                return true;
            }

            if (!ReverseTop.Equals(session.ReverseTop))
            {
                return true;
            }

            if (IncludeDnfInReverseGrids != session.IncludeDnfInReverseGrids)
            {
                return true;
            }

            if (IncludeDnsInReverseGrids != session.IncludeDnsInReverseGrids)
            {
                return true;
            }

            if (IncludeDsqInReverseGrids != session.IncludeDsqInReverseGrids)
            {
                return true;
            }

            if (SplitGridByClass != Session.SplitGridByClass)
            {
                return true;
            }

            if (SplitGridBySubClass != Session.SplitGridBySubClass)
            {
                return true;
            }

            if (session.GridOption != SelectedGridOption?.Item)
            {
                return true;
            }

            // Both sides are sorted before comparing, so selecting the same session ids in a
            // different order is not a change. Sessions and merges are compared separately, by
            // their list type.
            if (!session.QualifyingSessionIds.OrderBy(x => x).SequenceEqual(AvailableQualifyingSessions.Where(x => x.Item.Type == SessionListTypeInfo.Session && x.Selected).Select(x => x.Item.Id).OrderBy(x => x)))
            {
                return true;
            }

            if (!session.QualifyingMergeIds.OrderBy(x => x).SequenceEqual(AvailableQualifyingSessions.Where(x => x.Item.Type == SessionListTypeInfo.Merge && x.Selected).Select(x => x.Item.Id).OrderBy(x => x)))
            {
                return true;
            }

            if (session.SelectEveryNthDriver != SelectedNthCompetitorSelection.Id)
            {
                return true;
            }

            if (session.SelectOffset != SelectedNthCompetitorStartPoint.Id)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The first check passes whenever repechage is off and no tiebreak is missing, where
        /// missing means tiebreaks exist but none is selected. If that check fails and AllQualify
        /// is set, a selected repechage session or a ToPosition of at least 0 is enough. Otherwise
        /// the range is checked, with a null FromPosition read as 0. For example, From 3 and To 5
        /// is valid, but From 6 and To 5 is not.
        /// </summary>
        public override bool IsValid()
        {
            if (!(Tiebreaks.Any() && SelectedTiebreak == null) && !Repecharge)
            {
                return true;
            }
            if (AllQualify && (SelectedRepechargeSession != null || ToPosition >= 0))
            {
                return true;
            }
            return ToPosition >= FromPosition.GetValueOrDefault();
        }

        public override void SaveChanges(UpdateSessionParams args)
        {
            // No selected tiebreak is saved as 0, which matches how IsDirty reads it.
            args.GridTypeInfo.GridTiebreakId = SelectedTiebreak == null ? 0 : SelectedTiebreak.TiebreakId;
            // Repechage session and promotion count are written together. They are only written
            // when repechage is on and a session is chosen, and otherwise both are cleared to
            // null.
            if (Repecharge && SelectedRepechargeSession != null)
            {
                args.GridTypeInfo.RepechargeSessionId = SelectedRepechargeSession.Id;
                args.GridTypeInfo.NumberToPromote = NumberToPromote;
            }
            else
            {
                args.GridTypeInfo.RepechargeSessionId = null;
                args.GridTypeInfo.NumberToPromote = null;
            }
            // Selected qualifying items are split by type into session ids and merge ids,
            // mirroring the two comparisons in IsDirty.
            args.GridTypeInfo.QualifyingSessionIds = AvailableQualifyingSessions.Where(x => x.Selected && x.Item.Type == SessionListTypeInfo.Session).Select(x => x.Item.Id).ToArray();
            args.GridTypeInfo.QualifyingMergeIds = AvailableQualifyingSessions.Where(x => x.Selected && x.Item.Type == SessionListTypeInfo.Merge).Select(x => x.Item.Id).ToArray();
            args.GridTypeInfo.ReverseTop = ReverseTop;
            args.SplitGridByClass = SplitGridByClass;
            args.SplitGridBySubClass = SplitGridBySubClass;
            args.GridTypeInfo.SelectEveryNthDriver = SelectedNthCompetitorSelection.Id;
            args.GridTypeInfo.SelectOffset = SelectedNthCompetitorStartPoint.Id;
            args.GridTypeInfo.GridOption = SelectedGridOption.Item;
            args.GridTypeInfo.IncludeDnfInReverseGrids = IncludeDnfInReverseGrids;
            args.GridTypeInfo.IncludeDnsInReverseGrids = IncludeDnsInReverseGrids;
            args.GridTypeInfo.IncludeDsqInReverseGrids = IncludeDsqInReverseGrids;
            // With AllQualify on, both position bounds are cleared, so any range left in the view
            // is discarded.
            if (AllQualify)
            {
                args.GridTypeInfo.AllQualify = AllQualify;
                args.GridTypeInfo.FromPosition = null;
                args.GridTypeInfo.ToPosition = null;
            }
            else
            {
                args.GridTypeInfo.AllQualify = AllQualify;
                args.GridTypeInfo.FromPosition = FromPosition;
                args.GridTypeInfo.ToPosition = ToPosition;
            }
        }

        public IObservableCollection<SelectionItem<NthCompetitorSelection>> NthCompetitorSelections { get; private set; }
        public SelectionItem<NthCompetitorSelection> SelectedNthCompetitorSelection
        {
            get
            {
                return _selectedNthCompetitorSelection;
            }
            set
            {
                Set(ref _selectedNthCompetitorSelection, value);
                // Every change of step refills the start points and may move the selected start
                // point.
                FilterStartPoints();
            }
        }

        public IObservableCollection<SelectionItem<int>> NthCompetitorStartPoints { get; private set; }

        public SelectionItem<int> SelectedNthCompetitorStartPoint
        {
            get { return _selectedNthCompetitorStartPoint; }
            set { Set(ref _selectedNthCompetitorStartPoint, value); }
        }

        public IObservableCollection<EnumItemViewModel<GridOption>> GridOptions { get; }
        
        public EnumItemViewModel<GridOption> SelectedGridOption
        {
            get => _selectedGridOption; 
            set => Set(ref _selectedGridOption, value);
        }

        /// <summary>
        /// The start points offered are the first N offsets, where N is the numeric value of the
        /// selected step. The previous start point is kept when it is still in range, and otherwise
        /// the first one is chosen. For example, moving from every 5th at offset 3 to Alternate
        /// leaves offsets 0 and 1, so offset 0 is selected.
        /// </summary>
        private void FilterStartPoints()
        {
            var currentSelection = SelectedNthCompetitorStartPoint;
            NthCompetitorStartPoints.Clear();
            NthCompetitorStartPoints.AddRange(_allNthStartPoints.Take((int)SelectedNthCompetitorSelection.Item));
            SelectedNthCompetitorStartPoint = NthCompetitorStartPoints.FirstOrDefault(x => currentSelection != null && x.Item == currentSelection.Item) ?? NthCompetitorStartPoints.First();
        }

        /// <summary>
        /// Each value is both the step between picked competitors and the number of start offsets
        /// FilterStartPoints offers. The Description texts become the names shown in
        /// NthCompetitorSelections.
        /// </summary>
        public enum NthCompetitorSelection
        {
            [Description("All competitors")] 
            All = 1,
            [Description("Alternate competitors")]
            Alternate = 2,
            [Description("Every 3rd competitor")]
            Third = 3,
            [Description("Every 4th competitor")]
            Forth = 4,
            [Description("Every 5th competitor")]
            Fifth = 5,
            [Description("Every 6th competitor")]
            Sixth = 6,
            [Description("Every 7th competitor")]
            Sevents = 7,
            [Description("Every 8th competitor")]
            Eighth = 8,
            [Description("Every 9th competitor")]
            Ninth = 9
        }
    }
}
