/*
 * Extends the competitor status view model with qualification text and a grid alignment string,
 * both raising change notification through the inherited Set.
 */
namespace ObriNo.UI.Modules.Timing
{
    public class CompetitorGridViewModel : CompetitorStatusViewModel
    {
        private string _gridAlignment;

        private string _qualification;

        public string Qualification
        {
            get { return _qualification; }
            set { Set(ref _qualification, value); }
        }

        public string GridAlignment
        {
            get { return _gridAlignment; }
            set { Set(ref _gridAlignment, value); }
        }
    }
}
