/*
 * Converts between passing and lap statuses by casting through int, so each status maps to the
 * member sharing its numeric value.
 */
using ObriNo.Core.Enums;

namespace RaceManagement.Core.Extensions
{
    public static class EnumExtensions
    {
        public static LapStatus ToLapStatus(this PassingStatus status)
        {
            return (LapStatus)(int) status;
        }

        public static PassingStatus ToPassingStatus(this LapStatus status)
        {
            return (PassingStatus)(int) status;
        }
    }
}
