/*
 * Holds one competitor's timing status as change-notifying properties for position, names,
 * numbers, class, transponder, tyre type, lap count and several flags. Two computed read-only
 * properties are kept current by their inputs' setters. DisplayNumber prefers the kart number over
 * the competitor number, and ClassAndSubClass appends the sub-class in brackets. Karts is created
 * once in the constructor and has no setter, so callers add and remove items rather than replace
 * the collection.
 */
using ObriNo.Core.UI.Infrastructure;
using ObriNoService.Contracts.Dto;
using Caliburn.Micro;

namespace ObriNo.UI.Modules.Timing
{
    public class CompetitorStatusViewModel : NotifyObject, ICompetitorStatusViewModel
    {
        private int _position;
        private string _competitorName;
        private string _message;
        private string _subClass;
        private string _classCode;
        private string _competitorNumber;
        private string _status;
        private int _transponderNumber;
        private string _kartNumber;
        private bool _isKartCompetitor;
        private TyreTypeInfo _tyreType;
        private bool _isUnassigned;
        private short? _numberOfLaps;
        private bool _seen;
        private bool _isAdjusted;
        private bool _isUnassignedKart;
        private int _gridPosition;
        private string _numberFgColour;
        private string _numberBgColour;
        private string _teamDriver;
        private string _groupCode;
        private bool _kartUnassigned;

        public CompetitorStatusViewModel()
        {
            // Created here because Karts is get-only; a BindableCollection raises
            // collection-change events on each add or remove.
            Karts = new BindableCollection<AllocatedKartViewModel>();
        }

        /// <summary>
        /// RaceCompetitorId and EventCompetitorId are plain auto-properties and raise no change
        /// notification.
        /// </summary>
        public int RaceCompetitorId { get; set; }

        public int EventCompetitorId { get; set; }

        public string Status
        {
            get { return _status; }
            set { Set(ref _status, value); }
        }

        public int Position
        {
            get { return _position; }
            set { Set(ref _position, value); }
        }

        public int GridPosition
        {
            get { return _gridPosition; }
            set { Set(ref _gridPosition, value); }
        }

        public string CompetitorName
        {
            get { return _competitorName; }
            set { Set(ref _competitorName, value); }
        }

        public string TeamDriver
        {
            get { return _teamDriver;}
            set { Set(ref _teamDriver, value); }
        }

        public string CompetitorNumber
        {
            get
            {
                return _competitorNumber;
            }
            set
            {
                Set(ref _competitorNumber, value);
                // DisplayNumber depends on this value, so its notification is raised after every
                // assignment, even when Set found the value unchanged.
                NotifyOfPropertyChange(nameof(DisplayNumber));
            }
        }

        public string KartNumber
        {
            get { return _kartNumber; }
            set
            {
                // As with CompetitorNumber, DisplayNumber is notified on every assignment, since
                // it switches source when the kart number turns blank or non-blank.
                Set(ref _kartNumber, value);
                NotifyOfPropertyChange(nameof(DisplayNumber));
            }
        }

        public bool KartUnassigned
        {
            get { return _kartUnassigned; }
            set { Set(ref _kartUnassigned, value); }
        }

        /// <summary>
        /// Whitespace-only kart numbers count as blank: KartNumber "12" with CompetitorNumber "7"
        /// gives "12", while KartNumber " " or null gives "7".
        /// </summary>
        public string DisplayNumber => !string.IsNullOrWhiteSpace(KartNumber) ? KartNumber : CompetitorNumber;

        public string ClassCode
        {
            get { return _classCode; }
            set
            {
                // Unlike the number setters, the dependent ClassAndSubClass notification is raised
                // only when Set reports a change.
                if (Set(ref _classCode, value))
                {
                    NotifyOfPropertyChange(nameof(ClassAndSubClass));
                }
            }
        }

        public string SubClass
        {
            get { return _subClass; }
            set
            {
                if (Set(ref _subClass, value))
                {
                    NotifyOfPropertyChange(nameof(ClassAndSubClass));
                }
            }
        }

        /// <summary>
        /// ClassCode "A" with SubClass "B" gives "A (B)"; a null or whitespace SubClass gives just
        /// "A", and a null ClassCode with SubClass "B" gives " (B)".
        /// </summary>
        public string ClassAndSubClass =>
            !string.IsNullOrWhiteSpace(SubClass) ? $"{ClassCode} ({SubClass})" : ClassCode;

        public bool IsUnassigned
        {
            get { return _isUnassigned; }
            set { Set(ref _isUnassigned, value); }
        }

        public bool IsUnassignedKart
        {
            get { return _isUnassignedKart; }
            set { Set(ref _isUnassignedKart, value); }
        }

        public bool IsKartCompetitor
        {
            get { return _isKartCompetitor; }
            set { Set(ref _isKartCompetitor, value); }
        }

        /// <summary>
        /// Exposed through IObservableCollection so bound views can observe additions and removals
        /// of allocated karts.
        /// </summary>
        public IObservableCollection<AllocatedKartViewModel> Karts { get; }

        public string Message
        {
            get { return _message; }
            set { Set(ref _message, value); }
        }

        public int TransponderNumber
        {
            get { return _transponderNumber; }
            set { Set(ref _transponderNumber, value); }
        }

        public TyreTypeInfo TyreType
        {
            get { return _tyreType; }
            set { Set(ref _tyreType, value); }
        }

        public bool IsAdjusted
        {
            get { return _isAdjusted; }
            set { Set(ref _isAdjusted, value); }
        }

        public bool Seen
        {
            get { return _seen; }
            set { Set(ref _seen, value); }
        }

        public short? NumberOfLaps
        {
            get { return _numberOfLaps; }
            set { Set(ref _numberOfLaps, value); }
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

        public string GroupCode
        {
            get { return _groupCode; }
            set { Set(ref _groupCode, value);}
        }
    }
}
