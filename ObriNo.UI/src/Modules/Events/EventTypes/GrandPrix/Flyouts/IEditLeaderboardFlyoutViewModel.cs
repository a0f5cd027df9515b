/*
 * Flyout contract shown for one event competitor with a name, plus points and adjustment as
 * doubles.
 */
namespace ObriNo.UI.Modules.Events.EventTypes.GrandPrix.Flyouts
{
    public interface IEditLeaderboardFlyoutViewModel : Infrastructure.IFlyoutBaseViewModel
    {
        void Show(int eventId, int eventCompetitorId, string name, double points, double adjustment);
    }
}
