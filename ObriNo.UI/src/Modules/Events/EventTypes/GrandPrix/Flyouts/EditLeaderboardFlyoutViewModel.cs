/*
 * Drives a left-side flyout that adjusts a competitor's leaderboard points. Show records the event
 * and competitor being edited, fills in the name, points and current adjustment, and opens the
 * flyout. ApplyAdjustment then sends the edited adjustment for those ids to the timing service
 * client and closes the flyout on success. Show has to run first so that the ids are set.
 */
using ObriNo.UI.Infrastructure;
using MahApps.Metro.Controls;
using System;
using System.Threading.Tasks;
using ObriNoService.Client;

namespace ObriNo.UI.Modules.Events.EventTypes.GrandPrix.Flyouts
{
    public class EditLeaderboardFlyoutViewModel : FlyoutBaseViewModel, IEditLeaderboardFlyoutViewModel
    {
        private readonly ITimingServiceClient _timingServiceClient;

        public EditLeaderboardFlyoutViewModel(ITimingServiceClient timingServiceClient)
            : base("EditLeaderboard", "Edit competitor", Position.Left)
        {
            _timingServiceClient = timingServiceClient;
        }

        private int _eventId;
        private int _eventCompetitorId;
        /// <summary>
        /// The ids are kept in fields for ApplyAdjustment and are not exposed for binding.
        /// </summary>
        public void Show(int eventId, int eventCompetitorId, string name, double points, double adjustment)
        {
            _eventId = eventId;
            _eventCompetitorId = eventCompetitorId;
            LeaderboardName = name;
            Points = points;
            PointsAdjustment = adjustment;
            IsOpen = true;
        }

        private string _leaderboardName;
        public string LeaderboardName { get => _leaderboardName; set => Set(ref _leaderboardName, value); }

        private double _points;
        public double Points { get => _points; set => Set(ref _points, value); }

        private double _pointsAdjustment;
        public double PointsAdjustment { get => _pointsAdjustment; set => Set(ref _pointsAdjustment, value); }

        public async Task ApplyAdjustment()
        {
            try
            {
                // Only PointsAdjustment is sent; the name and points fields are not part of the
                // call.
                var result =
                    await _timingServiceClient.ApplyLeaderboardAdjustment(_eventId, _eventCompetitorId,
                        PointsAdjustment);
                // An unsuccessful result leaves the flyout open with the entered values. An
                // exception from the call is caught and ignored, with the same outcome.
                if (result.Success)
                {
                    IsOpen = false;
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
