/*
 * Defines shared timing-screen contracts: an alert kind, a flag for scrolling an item into view,
 * and a named view exposing its competitors.
 */
using System.Collections.Generic;

namespace ObriNo.UI.CommonViews.TimingScreens
{
    public enum AlertType
    {
        LowBattery,
        PossibleDoubleLap
    }

    public interface IScrollableItem
    {
        bool EnsureInView { get; }
    }

    public interface ITimingView
    {
        string Name { get; }
        IReadOnlyCollection<Modules.Timing.ICompetitorStatusViewModel> Competitors { get; }
    }
}
