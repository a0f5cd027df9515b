/*
 * Holds one lap passing for a lap list: competitor identity, lap time, status, pit and flag state,
 * and split loop data, each raising change notifications through the base class's Set. Two
 * commands hand work back to the owner through the constructor's delegates: editing passes this
 * view model itself, and the first-lap command passes the current LapPassingId. IsLapped,
 * LappedIndicator and ViaPit have no backing field, so the setters they depend on notify them by
 * hand. The one context-menu entry is rebuilt when IsRestartLap flips.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;

using ObriNo.Core.Enums;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.CommonViewModels;
using ObriNoService.Contracts.Dto;

namespace ObriNo.UI.CommonViews
{
    public class CompetitorLapViewModel : NotifyObject
    {
        private readonly RelayCommand _editLapCommand;
        private string _competitorNumber;
        private LapStatus _status;
        private TimeStampViewModel _lapTime;
        private int _raceCompetitorId;
        private bool _isComplete;
        private bool _isUnassigned;
        private int _transponder;
        private int _eventCompetitorId;
        private SplitLoopInfo[] _loopInfo;
        private LapPitStatus _pitStatus;
        private int _lapsDown;
        private bool _isYellowFlag;
        private bool _competitorSelected;
        private bool _lapTimeDisallowed;
        private readonly RelayCommand _setFirstLapCmd;
        private bool _isRestartLap;
        private IEnumerable<MenuItemViewModel> _contextItems;

        public CompetitorLapViewModel(Action<long> setFirstLapAction, Action<CompetitorLapViewModel> editLap)
        {
            // LapPassingId is read when the command runs, not when it is built, so setting it
            // after construction is enough; the command can execute only while IsComplete is true.
            _setFirstLapCmd = new RelayCommand(() => setFirstLapAction(LapPassingId), () => IsComplete);
            _editLapCommand = new RelayCommand(() => editLap(this));
            // Starts with the first-lap label, which matches the default false value of
            // IsRestartLap.
            ContextItems = new[]
            {
                new MenuItemViewModel("Set as first lap", _setFirstLapCmd)
            };
        }

        public ICommand EditLap => _editLapCommand;

        public long LapPassingId { get; set; }

        public int RaceCompetitorId
        {
            get => _raceCompetitorId;
            set => Set(ref _raceCompetitorId, value);
        }

        public int EventCompetitorId
        {
            get => _eventCompetitorId;
            set => Set(ref _eventCompetitorId, value);
        }

        public string CompetitorNumber
        {
            get => _competitorNumber;
            set => Set(ref _competitorNumber, value);
        }

        public LapStatus Status
        {
            get => _status;
            set => Set(ref _status, value);
        }

        public TimeStampViewModel LapTime
        {
            get => _lapTime;
            set => Set(ref _lapTime, value);
        }

        public bool IsComplete
        {
            get => _isComplete;
            set => Set(ref _isComplete, value);
        }

        public bool IsUnassigned
        {
            get => _isUnassigned;
            set => Set(ref _isUnassigned, value);
        }

        public int LapsDown
        {
            get => _lapsDown;
            set
            {
                // IsLapped and LappedIndicator are computed from LapsDown, so they are notified
                // after every assignment.
                Set(ref _lapsDown, value);
                NotifyOfPropertyChange(() => IsLapped);
                NotifyOfPropertyChange(() => LappedIndicator);
            }
        }

        public bool IsLapped => LapsDown > 0;

        /// <summary>
        /// A competitor two laps down shows "*2"; zero or a negative count shows an empty string.
        /// </summary>
        public string LappedIndicator => LapsDown > 0 ? "*" + LapsDown : "";

        public int Transponder
        {
            get => _transponder;
            set => Set(ref _transponder, value);
        }

        public SplitLoopInfo[] LoopInfo
        {
            get => _loopInfo;
            set => Set(ref _loopInfo, value);
        }

        public LapPitStatus PitStatus
        {
            get => _pitStatus;
            set
            {
                // ViaPit is computed from PitStatus, so it is notified by hand here; any status
                // other than None counts as via the pit.
                Set(ref _pitStatus, value);
                NotifyOfPropertyChange(() => ViaPit);
            }
        }

        public bool ViaPit => PitStatus != LapPitStatus.None;

        public bool IsYellowFlag
        {
            get => _isYellowFlag;
            set => Set(ref _isYellowFlag, value);
        }

        public bool LapTimeDisallowed
        {
            get => _lapTimeDisallowed;
            set => Set(ref _lapTimeDisallowed, value);
        }

        public bool CompetitorSelected
        {
            get => _competitorSelected;
            set => Set(ref _competitorSelected, value);
        }

        public bool IsRestartLap
        {
            get => _isRestartLap;
            set
            {
                // The menu is rebuilt only when the value actually changes; true puts the same
                // first-lap command under the "Set as restart lap" label.
                if (_isRestartLap != value)
                {
                    ContextItems = new[]
                    {
                        new MenuItemViewModel(value ? "Set as restart lap" : "Set as first lap", _setFirstLapCmd)
                    };
                }

                // The field is written without a change notification, so only the ContextItems
                // change reaches bindings.
                _isRestartLap = value;
            }
        }

        public IEnumerable<MenuItemViewModel> ContextItems
        {
            get => _contextItems;
            // Only this class replaces the menu, from the constructor and the IsRestartLap setter.
            private set => Set(ref _contextItems, value);
        }
    }
}
