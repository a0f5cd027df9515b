/*
 * Presents one best-lap entry and runs a two-step ignore-lap confirmation. IgnoreLapCmd raises
 * ShowConfirmOverlay and CancelIgnoreLapCmd clears it. ConfirmIgnoreLapCmd hands RaceCompetitorId,
 * LapTime and LapNumber, with LapStatus.Ignored, to the callback supplied at construction, then
 * clears the overlay. Those three properties must therefore hold the row's values before
 * confirmation runs. Number and Name also notify the combined NumberAndName, which has no field of
 * its own.
 */
using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using ObriNo.Core.UI.Infrastructure;
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ObriNo.UI.CommonViews.TimingScreens
{
    public class BestLaptimeViewModel : NotifyObject
    {
        /// <summary>
        /// Called as (race competitor id, lap time, lap number, new status); the view model changes
        /// no lap data itself and relies on the owner to apply the status.
        /// </summary>
        private readonly Func<int, TimeStamp, int, LapStatus, Task> _setStatus;

        private string _number;
        private string _name;
        private TimeStamp _lapTime;
        private string _formattedLaptime;
        private int _lapNumber;
        private readonly RelayCommand _ignoreLap;
        private readonly RelayCommand _cancelIgnoreLap;
        private readonly RelayCommand _confirmIgnoreLap;
        private bool _showConfirmOverlay;
        private int _raceCompetitorId;
        private readonly Action _ignoreLapAction;
        private readonly Action _cancelIgnoreAction;
        private readonly Func<Task> _confirmIgnoreLapAction;

        private string _numberFgColour;
        private string _numberBgColour;


        public BestLaptimeViewModel(Func<int, TimeStamp, int, LapStatus, Task> setStatus)
        {
            _setStatus = setStatus;

            // Each command wraps a delegate stored in a readonly field, so the three commands stay
            // fixed for the life of the instance.
            _ignoreLapAction = IgnoreLap;
            _ignoreLap = new RelayCommand(_ignoreLapAction);
            _cancelIgnoreAction = CancelIgnoreLap;
            _cancelIgnoreLap = new RelayCommand(_cancelIgnoreAction);
            _confirmIgnoreLapAction = ConfirmIgnoreLap;
            _confirmIgnoreLap = new RelayCommand(async () => await _confirmIgnoreLapAction());
        }


        public string Number
        {
            get { return _number; }
            set
            {
                Set(ref _number, value);
                // NumberAndName is computed on each read, so it refreshes in the view only because
                // both Number and Name raise its change here.
                NotifyOfPropertyChange(nameof(NumberAndName));
            }
        }

        public string Name
        {
            get { return _name; }
            set
            {
                Set(ref _name, value);
                NotifyOfPropertyChange(nameof(NumberAndName));
            }
        }

        public string NumberAndName
        {
            // Number "12" and Name "Blue" give "12 Blue"; a null Name interpolates as empty,
            // giving "12 " with a trailing space.
            get { return $"{Number} {Name}"; }
        }


        public string NumberFgColour
        {
            get { return _numberFgColour; }
            set { Set(ref _numberFgColour, value); }
        }

        public string NumberBgColour
        {
            get { return _numberBgColour; }
            set { Set(ref _numberBgColour, value); }
        }


        public TimeStamp LapTime
        {
            get { return _lapTime; }
            set { Set(ref _lapTime, value); }
        }

        public string FormattedLaptime
        {
            get { return _formattedLaptime; }
            set { Set(ref _formattedLaptime, value); }
        }


        public int LapNumber
        {
            get { return _lapNumber; }
            set { Set(ref _lapNumber, value); }
        }

        public ICommand IgnoreLapCmd { get { return _ignoreLap; } }
        public ICommand ConfirmIgnoreLapCmd { get { return _confirmIgnoreLap; } }
        public ICommand CancelIgnoreLapCmd { get { return _cancelIgnoreLap; } }


        /// <summary>
        /// True from IgnoreLapCmd until CancelIgnoreLapCmd runs or ConfirmIgnoreLapCmd finishes.
        /// </summary>
        public bool ShowConfirmOverlay
        {
            get { return _showConfirmOverlay; }
            set { Set(ref _showConfirmOverlay, value); }
        }

        public int RaceCompetitorId
        {
            get { return _raceCompetitorId; }
            set { Set(ref _raceCompetitorId, value); }
        }

        private void IgnoreLap()
        {
            ShowConfirmOverlay = true;
        }

        private void CancelIgnoreLap()
        {
            ShowConfirmOverlay = false;
        }

        private async Task ConfirmIgnoreLap()
        {
            try
            {
                // The lap is marked Ignored, not removed. Any failure is caught with no
                // feedback to the operator.
                await _setStatus(RaceCompetitorId, LapTime, LapNumber, LapStatus.Ignored);
            }
            catch (Exception)
            {
            }

            // Runs after the try/catch, so the prompt closes whether the status call succeeded or
            // threw.
            ShowConfirmOverlay = false;
        }
    }
}
