/*
 * One competitor's points standing in an event, with best lap and races completed.
 */
using ObriNo.Core.Model;

namespace ObriNoService.Contracts.Dto
{
    public class CompetitorScoresInfo
    {
        public int Position {get; set;}
        public int EventCompetitorId {get; set;}
        public string CompetitorName {get; set;}
        public double Points {get; set;}
        public double PointsAdjustment {get; set;}
        /// <summary>
        /// Computed on each read as Points plus PointsAdjustment, so 25 and -3 give 22.
        /// </summary>
        public double TotalPoints {get { return Points + PointsAdjustment; }}
        public TimeStamp BestLaptime {get; set;}
        public int NumberOfRacesCompleted {get; set;}
    }
}
