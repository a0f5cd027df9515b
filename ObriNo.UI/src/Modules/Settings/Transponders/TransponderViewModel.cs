using ObriNo.Core.UI.Infrastructure;

namespace ObriNo.UI.Modules.Settings.Transponders
{
    /// <summary>
    /// View model that represents infoemation about a transponder as set up on the transponder screen
    /// </summary>
    public class TransponderViewModel : NotifyObject
    {
        private int _longNumber;
        private int _transponderId;
        private bool _itemSelected;

        /// <summary>
        /// If true, this entry in the transponders list has been selected.  The details for it will
        /// be shown in the right hand panel.
        /// </summary>
        public bool ItemSelected
        {
            get => _itemSelected;
            set => Set(ref _itemSelected, value);
        }

        /// <summary>
        /// The SHORT number: a transponder id like 1,2,4,8,15 etc ot 400000+ (for SFR)
        /// </summary>
        public int TransponderId
        {
            get => _transponderId;
            set => Set(ref _transponderId, value);
        }

        /// <summary>
        /// The LONG number - same as <see cref="TransponderId"/> if the plastic case is
        /// disposable
        /// </summary>
        public int LongNumber
        {
            get => _longNumber;
            set => Set(ref _longNumber, value);
        }
    }
}
