/*
 * Holds one kart's editable details as bindable properties for the maintenance pages, and each
 * setter hands its field to the inherited Set so that bound views hear of the change. IsAvailable
 * also raises ShowKartUnavailable, its inverse, which has no field of its own. TxDisplayNumber is
 * built on each read from the transponder number and the optional short code.
 */
using ObriNo.UI.CommonViews;

namespace ObriNo.UI.Modules.Maintenance
{
    /// <summary>
    /// A kart as listed and edited in the maintenance pages.
    /// </summary>
    public class KartViewModel : SelectableItemViewModel
    {
        private string _raceClassName;
        private int _transponderNumber;
        private string _engineNumber;
        private string _chassisNumber;
        private int _raceClassId;
        private string _name;
        private string _number;
        private bool _kartSelected;
        private bool _archived;
        private bool _isAvailable;
        private string _numberBgColour;
        private string _numberFgColour;
        /// <summary>
        /// Null means the kart has no short code, so TxDisplayNumber shows the transponder number
        /// alone.
        /// </summary>
        private int? _txShortCode;

        /// <summary>
        /// Unlike the other properties, this plain auto-property raises no change notice when it is
        /// set.
        /// </summary>
        public int KartId { get; set; }

        public bool Archived
        {
            get { return _archived; }
            set { Set(ref _archived, value); }
        }

        public bool IsAvailable
        {
            get { return _isAvailable; }
            set
            {
                // ShowKartUnavailable is the inverse of this value, so it is raised here too.
                Set(ref _isAvailable, value);
                NotifyOfPropertyChange(nameof(ShowKartUnavailable));
            }
        }

        /// <summary>
        /// This value has no field, so bound views only refresh because the IsAvailable setter
        /// raises it.
        /// </summary>
        public bool ShowKartUnavailable => !IsAvailable;

        public string Number
        {
            get { return _number; }
            set { Set(ref _number, value); }
        }

        public string Name
        {
            get { return _name; }
            set { Set(ref _name, value); }
        }

        public int RaceClassId
        {
            get { return _raceClassId; }
            set { Set(ref _raceClassId, value); }
        }

        public string RaceClassName
        {
            get { return _raceClassName; }
            set { Set(ref _raceClassName, value); }
        }

        public string ChassisNumber
        {
            get { return _chassisNumber; }
            set { Set(ref _chassisNumber, value); }
        }

        public string EngineNumber
        {
            get { return _engineNumber; }
            set { Set(ref _engineNumber, value); }
        }

        public int TransponderNumber
        {
            get { return _transponderNumber; }
            set { Set(ref _transponderNumber, value); }
        }

        public int? TxShortCode
        {
            get { return _txShortCode; }
            set { Set(ref _txShortCode, value); }
        }

        /// <summary>
        /// Shows the transponder number alone, or with the short code in brackets, e.g. "4521 (7)".
        /// This text is not raised when TransponderNumber or TxShortCode change, so a bound view
        /// only updates when the whole item is re-read.
        /// </summary>
        public string TxDisplayNumber
        {
            get
            {
                // With no short code, a transponder number of 4521 gives just "4521". A short code
                // of 0 still counts as present and gives "4521 (0)".
                if (!TxShortCode.HasValue)
                    return TransponderNumber.ToString();

                return $"{TransponderNumber} ({TxShortCode})";
            }
        }

        /// <summary>
        /// This flag is kept in its own field, apart from whatever selection state the base class
        /// holds.
        /// </summary>
        public bool KartSelected
        {
            get { return _kartSelected; }
            set { Set(ref _kartSelected, value); }
        }

        /// <summary>
        /// The colours are stored as whatever string is set, and this class does not check their
        /// format.
        /// </summary>
        public string NumberBgColour
        {
            get { return _numberBgColour; }
            set { Set(ref _numberBgColour, value); }
        }

        public string NumberFgColour
        {
            get { return _numberFgColour; }
            set { Set(ref _numberFgColour, value); }
        }
    }
}
