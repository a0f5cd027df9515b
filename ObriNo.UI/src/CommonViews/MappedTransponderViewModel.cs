/*
 * Shows one transponder mapping, reporting it as Unassigned, Available or Allocated from its
 * transponder id and allocated flag.
 */
using ObriNo.Core.UI.Infrastructure;

namespace ObriNo.UI.CommonViews
{
    public class MappedTransponderViewModel : NotifyObject
    {
        private bool _allocated;
        private int _transponderId;

        public int TransponderId
        {
            get => _transponderId;
            set
            {
                // Unassigned and AllocatedState depend on the id, so they are notified after every
                // assignment.
                Set(ref _transponderId, value);
                NotifyOfPropertyChange(() => Allocated);
                NotifyOfPropertyChange(() => Unassigned);
                NotifyOfPropertyChange(() => AllocatedState);
            }
        }

        public string Number { get; set; }

        public bool Allocated
        {
            get => _allocated;
            set
            {
                // Returns early on an unchanged value so no notification is raised for it.
                if (value.Equals(_allocated))
                {
                    return;
                }

                _allocated = value;
                NotifyOfPropertyChange(() => Allocated);
                NotifyOfPropertyChange(() => AllocatedState);
            }
        }

        public bool Unassigned => TransponderId == 0;

        /// <summary>
        /// Unassigned is checked first: id 0 with Allocated true still reads "Unassigned"; id 123
        /// with Allocated false reads "Available", and with Allocated true reads "Allocated".
        /// </summary>
        public string AllocatedState => Unassigned ? "Unassigned" :
                                        !Allocated ? "Available" :
                                        "Allocated";
    }
}
