using ObriNo.Core.Model;

namespace ObriNo.UI.Infrastructure
{
    public static class Calculations
    {
        /// <summary>
        /// A competitor is overdue once the race time passes the time by which its next lap was
        /// due; a zero threshold means no lap is due.
        /// </summary>
        public static bool IsOverdue(TimeStamp overdueThreshold, TimeStamp raceTime)
        {
            return overdueThreshold > TimeStamp.Zero && raceTime > overdueThreshold;
        }
    }
}
