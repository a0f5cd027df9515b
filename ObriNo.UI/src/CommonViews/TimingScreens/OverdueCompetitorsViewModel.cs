/*
 * Shows one overdue competitor, folding Starter, Laps and FormattedRaceTime into a single LastSeen
 * text. Each of those three setters also raises LastSeen, because LastSeen is computed on read and
 * has no field whose change could notify the view.
 */
using ObriNo.Core.UI.Infrastructure;

namespace ObriNo.UI.CommonViews.TimingScreens
{
    public class OverdueCompetitorsViewModel : NotifyObject
    {
        private string _number;
        private int _laps;
        private string _formattedRaceTime;
        private bool _starter;

        private string _numberFgColour;
        private string _numberBgColour;


        /// <summary>
        /// Plain auto-property: changing it raises no notification, unlike every other settable
        /// property here.
        /// </summary>
        public int RaceCompetitorId { get; set; }

        public string Number
        {
            get { return _number; }
            set { Set(ref _number, value); }
        }

        public int Laps
        {
            get { return _laps; }
            set
            {
                Set(ref _laps, value);
                NotifyOfPropertyChange(nameof(LastSeen));
            }
        }

        public string FormattedRaceTime
        {
            get { return _formattedRaceTime; }
            set
            {
                Set(ref _formattedRaceTime, value);
                NotifyOfPropertyChange(nameof(LastSeen));
            }
        }

        public bool Starter
        {
            get { return _starter; }
            set
            {
                Set(ref _starter, value);
                NotifyOfPropertyChange(nameof(LastSeen));
            }
        }

        public string LastSeen
        {
            get
            {
                // Starter true, Laps 7 and FormattedRaceTime "12:34.5" give "Last seen Lap 7
                // (12:34.5)"; a non-starter shows "DNS" whatever its laps.
                if (Starter)
                    return $"Last seen Lap {Laps} ({FormattedRaceTime})";
                else
                    return "DNS";
            }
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
    }
}
