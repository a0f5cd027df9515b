/*
 * Backs one imported class row in the event import, letting the user map it to a local race class,
 * championship, group settings and track. Edits write straight through to the shared
 * GroupedClassInfo and to the RaceClassGroupInfo held in Group, so the import DTOs carry the
 * choices without a separate save step. Choosing a race class rebuilds the class's championship
 * list from AllChampionships, so RaceClasses, AllChampionships, Tracks and Group must be assigned
 * before those properties are used. Validation is a table of named checks shared by the
 * IDataErrorInfo indexer and IsValid, with duplicate detection delegated to a function the owner
 * supplies.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using Caliburn.Micro;
using ObriNo.Core.UI.Infrastructure;
using ObriNoService.Contracts.Command.Import;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Dto.Import;
using ObriNoService.Client;

namespace ObriNo.UI.Modules.Events.Flyouts
{
    public class ImportClassGroupViewModel : NotifyObject, IDataErrorInfo
    {

        /// <summary>
        /// Keys are the bound property names the indexer is asked about; each function returns
        /// error text or null, and is evaluated on demand so it always sees current values.
        /// </summary>
        private readonly IDictionary<string, Func<string>> _validations;
        /// <summary>
        /// Called with this row's GroupedClassInfo and the candidate class; a true result turns
        /// into the duplicate error on SelectedRaceClasse.
        /// </summary>
        private readonly Func<GroupedClassInfo, RaceClassInfo, bool> _isDuplicateClassSelection;
        private IEnumerable<ChampionshipInfoViewModel> _classChampionships;
        private string _className;
        private RaceClassGroupInfo _group;
        private IEnumerable<RaceClassInfo> _raceClasses;
        private ChampionshipInfoViewModel _selectedChampionship;
        private IEnumerable<TrackInfo> _tracks;

        public ImportClassGroupViewModel(GroupedClassInfo groupedClassInfo, Func<GroupedClassInfo, RaceClassInfo, bool> isDuplicateClassSelection)
        {
            _validations = BuildValidations();
            GroupedClassInfo = groupedClassInfo;
            _isDuplicateClassSelection = isDuplicateClassSelection;
            ExternalId = groupedClassInfo.ExternalId;
            NumberOfCompetitors = groupedClassInfo.NumberOfCompetitors;
            // The group type choice is fixed to these two options for every row.
            GroupTypes = new[] { GroupTypeInfo.Group, GroupTypeInfo.Round };
        }

        public GroupedClassInfo GroupedClassInfo { get; }

        public string FormattedClassCode => GroupedClassInfo.FormattedClassCode;

        public string ClassName
        {
            // A selected race class's name overrides the stored text, so the setter only affects
            // what is shown while no class is selected; no change notification is raised either
            // way.
            get { return (SelectedRaceClasse == null) ? _className : SelectedRaceClasse.Name; }
            set { _className = value; }
        }

        public string ExternalId { get; }

        public int NumberOfCompetitors { get; }
        public bool HasGrids => this.GroupedClassInfo.HasGrids;

        public int Sequence
        {
            get { return GroupedClassInfo.Sequence; }
            set
            {
                // Stored on GroupedClassInfo itself, so the sequence travels with the DTO.
                GroupedClassInfo.Sequence = value;
                NotifyOfPropertyChange("Sequence");
            }
        }

        public string ChampRound
        {
            get { return _group.ChampRound?.ToString() ?? ""; }
            set
            {
                // Blank, non-numeric or out-of-range text becomes null: "12" stores 12, while
                // "abc" or "40000" (beyond short's range) store null, which the getter then shows
                // as "".
                _group.ChampRound = string.IsNullOrWhiteSpace(value) || !short.TryParse(value, out var result) ? (short?)null : result;
                NotifyOfPropertyChange("ChampRound");
            }
        }


        public short? ChampRoundValue => _group.ChampRound;

        public IEnumerable<GroupTypeInfo> GroupTypes { get; }

        public GroupTypeInfo SelectedGroupType
        {
            get { return _group.GroupType; }
            set
            {
                _group.GroupType = value;
                NotifyOfPropertyChange("SelectedGroupType");
            }
        }

        public string GroupName
        {
            get { return _group.Name; }
            set
            {
                _group.Name = value;
                NotifyOfPropertyChange("GroupName");
            }
        }

        public RaceClassGroupInfo Group
        {
            get { return _group; }
            set
            {
                // Only IsGrouped and GroupKey are re-raised; bindings to GroupName, ChampRound,
                // SelectedGroupType, SelectedTrack and Removed are not refreshed by a new group.
                _group = value;
                NotifyOfPropertyChange("IsGrouped");
                NotifyOfPropertyChange("GroupKey");
            }
        }

        public bool IsGrouped => Group.ClassGrouping.Length > 1;

        public bool Removed
        {
            get { return Group.Removed; }
            set
            {
                // Removal is kept on the group, and a removed row counts as valid regardless of
                // its other checks.
                Group.Removed = value;
                NotifyOfPropertyChange("Removed");
            }
        }

        public Guid GroupKey => Group.GroupId;

        public RaceClassInfo SelectedRaceClasse
        {
            get
            {
                // Recomputed from GroupedClassInfo.RaceClassId on every read, so it is null when
                // no id is stored or the id is missing from RaceClasses.
                return RaceClasses.FirstOrDefault(c => GroupedClassInfo.RaceClassId.HasValue && c.RaceClassId == GroupedClassInfo.RaceClassId.Value);
            }
            set
            {
                // A value not found in RaceClasses by id clears the stored id to null.
                var newClass = RaceClasses.FirstOrDefault(rc => value != null && value.RaceClassId == rc.RaceClassId);
                GroupedClassInfo.RaceClassId = newClass?.RaceClassId;
                // A leading empty entry (shown as "<None>") is prepended and the list is
                // materialised, so First, Last and Count are stable: one matching championship
                // gives a list of 2, two give a list of 3.
                ClassChampionships = new[] { new ChampionshipInfoViewModel { } }.Concat(AllChampionships.Where(c => value != null && c.Championship.RaceClass.RaceClassId == value.RaceClassId)).ToList();
                // With exactly one real championship it is picked automatically; otherwise the
                // previous selection is left as it was.
                if (ClassChampionships.Count() == 2)
                {
                    SelectedChampionship = ClassChampionships.Last();
                }
                NotifyOfPropertyChange("SelectedRaceClasse");
            }
        }

        public ChampionshipInfoViewModel SelectedChampionship
        {
            get { return _selectedChampionship; }
            set
            {
                Set(ref _selectedChampionship, value);
                // The None entry or a null selection both store ChampionshipId 0.
                GroupedClassInfo.ChampionshipId = value?.Championship?.ChampionshipId ?? 0;
            }
        }

        public void SetChampToNone()
        {
            // Requires ClassChampionships to have been built by the SelectedRaceClasse setter.
            SelectedChampionship = ClassChampionships.First();
        }

        public void SetDefaultChamp()
        {
            // Acts only when the None entry is selected (reference comparison); the replacement is
            // the sole championship if there is one, else null, which fails the championship check
            // until the user picks one.
            if (SelectedChampionship == ClassChampionships.First())
            {
                SelectedChampionship = (ClassChampionships.Count() == 2) ? ClassChampionships.Last() : null;
            }
        }

        public IEnumerable<RaceClassInfo> RaceClasses
        {
            get { return _raceClasses; }
            set { Set(ref _raceClasses, value); }
        }

        /// <summary>
        /// Not notifying; read only when SelectedRaceClasse is set, so later changes do not rebuild
        /// ClassChampionships.
        /// </summary>
        public IEnumerable<ChampionshipInfoViewModel> AllChampionships { get; set; }

        public IEnumerable<ChampionshipInfoViewModel> ClassChampionships
        {
            get { return _classChampionships; }
            set { Set(ref _classChampionships, value); }
        }

        public IEnumerable<TrackInfo> Tracks
        {
            get { return _tracks; }
            set { Set(ref _tracks, value); }
        }

        public TrackInfo SelectedTrack
        {
            get
            {
                // Static Equals compares the ids without throwing when the group's TrackId is
                // null.
                return _tracks.FirstOrDefault(t => Equals(t.TrackId, _group.TrackId));
            }
            set
            {
                _group.TrackId = value?.TrackId;
                NotifyOfPropertyChange("SelectedTrack");
            }
        }

        /// <summary>
        /// Example: a non-removed row with a class but no championship fails because the
        /// championship check returns text.
        /// </summary>
        public bool IsValid => Removed || _validations.All(v => v.Value() == null);

        #region IDataErrorInfo

        /// <summary>
        /// Names with no registered check report no error.
        /// </summary>
        public string this[string columnName] => _validations.TryGetValue(columnName, out var validation) ? validation() : null;

        public string Error { get; private set; }

        #endregion

        private Dictionary<string, Func<string>> BuildValidations()
        {
            return new Dictionary<string, Func<string>>
            {
                {"SelectedRaceClasse", () => SelectedRaceClasse == null ? "Please select class" : CheckForDuplicateClasses(SelectedRaceClasse)},
                {"SelectedChampionship", () => SelectedChampionship != null ? null : "Please select championship"}
            };
        }

        private string CheckForDuplicateClasses(RaceClassInfo selectedRaceClasse)
        {
            // The decision is made by the owner's function; this only maps it to a message.
            if (_isDuplicateClassSelection(GroupedClassInfo, selectedRaceClasse))
            {
                return "Class has already be mapped";
            }
            return null;
        }

    }

    public class ChampionshipInfoViewModel
    {
        public ChampionshipInfo Championship { get; set; }

        /// <summary>
        /// Null Championship shows "&lt;None&gt;", a blank name "&lt;Non-championship event&gt;",
        /// otherwise the championship's own name.
        /// </summary>
        public string Name => Championship != null ? (!string.IsNullOrWhiteSpace(Championship.ChampionshipName) ? Championship.ChampionshipName : "<Non-championship event>") : "<None>";
    }
}
