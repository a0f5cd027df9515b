/*
 * Holds one competitor's row on a grand prix leaderboard: position, points with any adjustment,
 * best lap and number of races. Setting CompetitorName reports the new name to NameChangedAction,
 * while UpdateName changes it without that callback.
 */
using ObriNo.Core.Model;
using ObriNo.Core.UI.Infrastructure;
using System;
using System.Threading.Tasks;

namespace ObriNo.UI.Modules.Events.EventTypes.GrandPrix
{
    public class CompetitorPointsViewModel : NotifyObject
    {
        public int Position { get; set; }

        public int EventCompetitorId { get; set; }

        private string _competitorName;
        public string CompetitorName
        {
            get => _competitorName;
            set
            {
                Set(ref _competitorName, value);
                // The callback receives the competitor id and the new name. Its task is not
                // awaited, so the setter returns before the task finishes.
                NameChangedAction?.Invoke(EventCompetitorId, value);
            }
        }

        public double Points { get; set; }

        public double PointsAdjustment { get; set; }

        public string PointsString
        {
            get
            {
                // Example: Points 10 with PointsAdjustment -2.5 gives "10 (-2.5)", and an
                // adjustment of 3 gives "10 (+3)". A zero adjustment shows just "10".
                if (PointsAdjustment != 0)
                {
                    return $"{Points} ({(PointsAdjustment > 0 ? "+" : "-")}{Math.Abs(PointsAdjustment)})";
                }
                else
                {
                    return Points.ToString();
                }
            }
        }

        public TimeStamp BestLaptime { get; set; }

        public int NumberOfRaces { get; set; }

        public Func<int, string, Task> NameChangedAction { get; set; }

        public void UpdateName(string newName)
        {
            // Writing the field directly skips NameChangedAction, so a name supplied from
            // elsewhere is shown without being reported back.
            _competitorName = newName;
            NotifyOfPropertyChange(() => CompetitorName);
        }
    }
}
