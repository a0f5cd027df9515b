/*
 * Holds the editable state of one race class row: whether it is selected, its code and name,
 * chosen championship, group settings and sequence. Setters raise change notifications through
 * NotifyObject. Changes to Selected or SelectedChampionship also call the SelectionChanged
 * callback, so an owner can react to either. The constructor fills GroupTypes with two options and
 * starts on the user-defined one.
 */
using System;
using System.Collections.Generic;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.CommonViewModels;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Dto.Import;

namespace ObriNo.UI.Modules.Events.Templates.Standard
{
    public class RaceClassSelection : NotifyObject
    {
        private bool _selected;
        private SelectionItem<ChampionshipInfo> _selectedChampionship;
        private Guid _groupKey;
        private GroupTypeInfo _selectedGroupType;
        private string _className;
        private string _groupName;
        private string _classCode;
        private int _sequence;
        private bool _isGrouped;
        public RaceClassInfo RaceClass { get; set; }

        public RaceClassSelection()
        {
            // GroupTypes has a private setter and is only assigned here, so these two options are
            // the whole list offered.
            GroupTypes = new[] { GroupTypeInfo.OriginalClass, GroupTypeInfo.UserDefined };
            SelectedGroupType = GroupTypeInfo.UserDefined;
        }

        public bool Selected
        {
            get => _selected;
            set
            {
                Set(ref _selected, value, nameof(Selected));
                // The callback runs after every assignment to Selected, whatever Set does with an
                // unchanged value.
                SelectionChanged?.Invoke();
            }
        }

        public string ClassCode
        {
            get => _classCode;
            set => Set(ref _classCode, value, nameof(ClassCode));
        }

        public string ClassName
        {
            get => _className;
            set => Set(ref _className, value, nameof(ClassName));
        }

        public IEnumerable<GroupTypeInfo> GroupTypes { get; private set; }

        public GroupTypeInfo SelectedGroupType
        {
            get => _selectedGroupType;
            set
            {
                // Unlike the other properties, this setter assigns and notifies directly, so a
                // change notification is raised even when the same value is assigned again.
                _selectedGroupType = value;
                NotifyOfPropertyChange(nameof(SelectedGroupType));
            }
        }

        public string GroupName
        {
            get => _groupName;
            set => Set(ref _groupName, value, nameof(GroupName));
        }

        public bool IsGrouped
        {
            get => _isGrouped;
            set => Set(ref _isGrouped, value, nameof(IsGrouped));
        }

        public Guid GroupKey
        {
            get => _groupKey;
            set => Set(ref _groupKey, value, nameof(GroupKey));
        }

        public IEnumerable<SelectionItem<ChampionshipInfo>> Championships { get; set; }

        public SelectionItem<ChampionshipInfo> SelectedChampionship
        {
            get => _selectedChampionship;
            set
            {
                Set(ref _selectedChampionship, value, nameof(SelectedChampionship));

                // Same callback as Selected, so an owner sees a championship change the same way
                // as a selection change.
                SelectionChanged?.Invoke();
            }
        }

        public int Sequence
        {
            get => _sequence;
            set => Set(ref _sequence, value, nameof(Sequence));
        }

        /// <summary>
        /// Stays null unless an owner assigns it; the null-conditional calls make that case a
        /// no-op.
        /// </summary>
        public Action SelectionChanged { get; set; }
    }
}
