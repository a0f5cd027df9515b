using System.Collections.Generic;
using ObriNo.UI.Infrastructure;
using ObriNo.UI.Modules.Timing;

namespace ObriNo.UI.CommonViews.TimingScreens
{
    /// <summary>
    /// Shown in place of a timing view when the session could not be loaded; it holds no
    /// competitors.
    /// </summary>
    public class ErrorViewModel : ScreenEx, ITimingView
    {
        public ErrorViewModel(string message)
        {
            Message = message;
        }

        public string Message { get; }

        public string Name => "Error";

        public IReadOnlyCollection<ICompetitorStatusViewModel> Competitors { get; } = new ICompetitorStatusViewModel[0];
    }
}
