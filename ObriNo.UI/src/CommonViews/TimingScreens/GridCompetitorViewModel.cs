/*
 * A competitor row for a grid screen that holds alignment, novice, qualification and breakdown
 * text. Each setter passes its value through the inherited Set helper.
 */
using ObriNo.Core.Infrastructure.Logging;

namespace ObriNo.UI.CommonViews.TimingScreens
{
    using ObriNo.UI.Modules.Timing;

    public class GridCompetitorViewModel : CompetitorStatusViewModel
    {
        private string _gridAlignment;
        private string _novice;
        private string _qualification;
        /// <summary>
        /// Set receives only the array reference, so changing elements of the same array in place
        /// never goes through the Breakdown setter.
        /// </summary>
        private string[] _breakdown;

        public string GridAlignment
        {
            get { return _gridAlignment; }
            set { Set(ref _gridAlignment, value); }
        }

        public string Novice
        {
            get { return _novice; }
            set
            {
                Set(ref _novice, value);
            }
        }

        public string Qualification
        {
            get { return _qualification; }
            set
            {
                Set(ref _qualification, value);
            }
        }

        public string[] Breakdown
        {
            get { return _breakdown; }
            set
            {
                Set(ref _breakdown, value);
            }
        }
    }
}
