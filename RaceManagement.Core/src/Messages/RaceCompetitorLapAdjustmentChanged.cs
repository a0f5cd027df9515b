/*
 * Message giving a race competitor's new lap adjustment as a short. Both values are fixed at
 * construction through private setters.
 */
namespace RaceManagement.Core.Messages
{
    public class RaceCompetitorLapAdjustmentChanged
    {
        public RaceCompetitorLapAdjustmentChanged(int raceCompetitorId, short newLapAdjustment)
        {
            RaceCompetitorId = raceCompetitorId;
            NewLapAdjustment = newLapAdjustment;
        }

        public int RaceCompetitorId { get; private set; }
        public short NewLapAdjustment { get; private set; }
    }
}
