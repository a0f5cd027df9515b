/*
 * Describes one kart with its class, type and number colours, plus an Allocated flag whose setter
 * notifies for both Allocated and the derived AllocatedState text.
 */
using ObriNo.Core.UI.Infrastructure;

namespace ObriNo.UI.Modules.Timing
{
    public class KartViewModel : NotifyObject
    {
        #region Properties

        public int KartId { get; set; }

        public int RaceClassId { get; set; }

        public string Number { get; set; }

        public string Name { get; set; }

        public int KartTypeId { get; set; }

        public string KartTypeName { get; set; }

        public string NumberBgColour { get; set; }

        public string NumberFgColour { get; set; }

        private bool _allocated;

        public bool Allocated
        {
            get
            {
                return _allocated;
            }
            set
            {
                // An unchanged value returns before either notification is raised.
                if (value.Equals(_allocated))
                {
                    return;
                }

                _allocated = value;
                NotifyOfPropertyChange(nameof(Allocated));
                NotifyOfPropertyChange(nameof(AllocatedState));
            }
        }

        /// <summary>
        /// True gives "Allocated" and false gives "Available"; it has no backing field, so it is
        /// refreshed only through the Allocated setter's notification.
        /// </summary>
        public string AllocatedState => Allocated ? "Allocated" : "Available";

        #endregion
    }
}
