using System.Collections.Generic;
using ObriNo.UI.Infrastructure;
using ObriNo.UI.Modules.Timing;

namespace ObriNo.UI.CommonViews.TimingScreens
{
    /// <summary>
    /// Shown in place of a timing view while the session loads; it holds no competitors.
    /// </summary>
    public class LoadingViewModel : ScreenEx, ITimingView
    {
        public string Name => "Loading";

        public IReadOnlyCollection<ICompetitorStatusViewModel> Competitors { get; } = new ICompetitorStatusViewModel[0];
    }
}
