/*
 * Groups the competitor passings that make up one lap column, with the lap's sequence, number,
 * status, code and heading as notifying properties. CompetitorLaps is a Caliburn.Micro
 * BindableCollection created once in the constructor and exposed get-only. Callers change its
 * contents rather than replace it, and views see additions and removals through its collection
 * change events.
 */
using ObriNo.Core.Enums;
using ObriNo.Core.UI.Infrastructure;
using Caliburn.Micro;
using System.Windows;

namespace ObriNo.UI.CommonViews.TimingScreens
{
    public class TimingDetailLapViewModel : NotifyObject
    {
        private int _sequence;
        private int _number;
        private LapStatus _status;
        private string _code;
        private string _heading;

        public TimingDetailLapViewModel()
        {
            CompetitorLaps = new BindableCollection<TimingDetailCompetitorLapViewModel>();
        }

        /// <summary>
        /// Sequence and Number are set separately; nothing here derives one from the other.
        /// </summary>
        public int Sequence
        {
            get { return _sequence; }
            set { Set(ref _sequence, value); }
        }

        public int Number
        {
            get { return _number; }
            set { Set(ref _number, value); }
        }

        public LapStatus Status
        {
            get { return _status; }
            set { Set(ref _status, value); }
        }

        public string Code
        {
            get { return _code; }
            set { Set(ref _code, value); }
        }

        public string Heading
        {
            get { return _heading; }
            set { Set(ref _heading, value); }
        }

        public IObservableCollection<TimingDetailCompetitorLapViewModel> CompetitorLaps { get; }
    }
}
