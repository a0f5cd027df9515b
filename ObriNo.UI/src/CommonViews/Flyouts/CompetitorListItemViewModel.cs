/*
 * A bindable row describing one competitor in a list: identifiers, class, number, name, lap data,
 * transponder details and several flags. It holds state only. Every property is a backing field
 * read directly and written through the Set helper of NotifyObject, and none computes, validates
 * or depends on another, so callers fill and update it property by property.
 */
using ObriNo.Core.Model;
using ObriNo.Core.UI.Infrastructure;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public class CompetitorListItemViewModel : NotifyObject
    {
        private string _class;
        private int _currentTransponder;
        private int _eventCompetitorId;
        private string _grouping;
        private string _laps;
        private string _name;
        private string _number;
        private bool _seen;
        private int _raceCompetitorId;
        /// <summary>
        /// Lap times are nullable, so a row can carry no lap time, next lap time or median lap
        /// time, and views have to handle null rather than expect a zero time.
        /// </summary>
        private TimeStamp? _lapTime;
        private TimeStamp? _nextLaptime;
        private int _sequence;
        private bool _exactMatch;
        private bool _hasAdditionalTransponders;
        private TimeStamp? _medianLaptime;

        /// <summary>
        /// EventCompetitorId and RaceCompetitorId are independent values that the caller must set;
        /// neither is derived from the other here.
        /// </summary>
        public int EventCompetitorId
        {
            get => _eventCompetitorId;
            set => Set(ref _eventCompetitorId,
                       value);
        }

        public int RaceCompetitorId
        {
            get => _raceCompetitorId;
            set => Set(ref _raceCompetitorId,
                       value);
        }

        public string Class
        {
            get => _class;
            set => Set(ref _class,
                       value);
        }

        public string Number
        {
            get => _number;
            set => Set(ref _number,
                       value);
        }

        public string Name
        {
            get => _name;
            set => Set(ref _name,
                       value);
        }

        /// <summary>
        /// Laps is held as a string rather than a count, so whatever text the caller sets is shown
        /// as is and no arithmetic is done on it here.
        /// </summary>
        public string Laps
        {
            get => _laps;
            set => Set(ref _laps,
                       value);
        }

        public bool ExactMatch
        {
            get => _exactMatch;
            set => Set(ref _exactMatch,
                       value);
        }

        public int Sequence
        {
            get => _sequence;
            set => Set(ref _sequence,
                       value);
        }

        public string Grouping
        {
            get => _grouping;
            set => Set(ref _grouping,
                       value);
        }

        /// <summary>
        /// CurrentTransponder is an int defaulting to zero, so a row that was never given one
        /// reports 0.
        /// </summary>
        public int CurrentTransponder
        {
            get => _currentTransponder;
            set => Set(ref _currentTransponder,
                       value);
        }

        public bool Seen
        {
            get => _seen;
            set => Set(ref _seen,
                       value);
        }

        public TimeStamp? LapTime
        {
            get => _lapTime;
            set => Set(ref _lapTime,
                       value);
        }

        public TimeStamp? NextLaptime
        {
            get => _nextLaptime;
            set => Set(ref _nextLaptime,
                       value);
        }

        public TimeStamp? MedianLaptime
        {
            get => _medianLaptime;
            set => Set(ref _medianLaptime,
                       value);
        }

        public bool HasAdditionalTransponders
        {
            get => _hasAdditionalTransponders;
            set => Set(ref _hasAdditionalTransponders,
                       value);
        }
    }
}
