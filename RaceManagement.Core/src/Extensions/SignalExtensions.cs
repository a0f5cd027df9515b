using System;

namespace RaceManagement.Core.Extensions
{
    public static class SignalExtensions
    {
        /// <summary>
        /// From dBm.
        /// </summary>
        /// <returns>The signal level.</returns>
        /// <param name="signalInDbm">Signal in dbm.</param>
        public static int FromDbm(this double signalInDbm)
        {
            // Linear map, floored at 0 and truncated, e.g. -50 dBm gives 141 and -100 dBm gives 0.
            return (int) Math.Max(0, (7.0 / 2.45) * signalInDbm + 284);
        }
    }
}
