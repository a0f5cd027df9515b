/*
 * Sorts DriverNotificationType values into flag-type and non-flag notifications by checking them
 * against a fixed set of enum members. Every other value counts as not a flag, including integers
 * cast to the enum that match no member.
 */
using ObriNo.Core.Enums;

namespace ObriNo.Core.Extensions
{
    /// <summary>
    ///     Driver Notification Extensions
    /// </summary>
    public static class DriverNotificationExtensions
    {
        /// <summary>
        ///     Determines whether [is flag] [the specified self].
        /// </summary>
        /// <param name="self">The self.</param>
        /// <returns>
        ///     <c>true</c> if [is flag] [the specified self]; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsFlag(this DriverNotificationType self)
        {
            // Only the case labels decide the result. The list mixes flags, lights, boards, shown
            // text, logo, time and temperature, and fuel bay states. A newly added enum member
            // returns false until it gets a label here.
            switch (self)
            {
                case DriverNotificationType.FlashingGreenFlag:
                case DriverNotificationType.FlashingRedFlag:
                case DriverNotificationType.FalseStart:
                case DriverNotificationType.FlashingBlueFlag:
                case DriverNotificationType.StationaryYellowFlag:
                case DriverNotificationType.BattenburgFlag:
                case DriverNotificationType.SlipperyFlag:
                case DriverNotificationType.ChequeredFlag:
                case DriverNotificationType.LastLap:
                case DriverNotificationType.ShowText:
                case DriverNotificationType.TimeAndTemp:
                case DriverNotificationType.Logo:
                case DriverNotificationType.GreenLights:
                case DriverNotificationType.FormationLights:
                case DriverNotificationType.RedLights:
                case DriverNotificationType.FlashingYellowFlag:
                case DriverNotificationType.PoleDriverSlowDown:
                case DriverNotificationType.SlowDown:
                case DriverNotificationType.StayInFormation:
                case DriverNotificationType.EnginesOff:
                case DriverNotificationType.StartEngines:
                case DriverNotificationType.CikMoveOver:
                case DriverNotificationType.FuelBayOpen:
                case DriverNotificationType.FuelBayClosed:
                case DriverNotificationType.NationalFlag:
                case DriverNotificationType.StationaryGreenFlag:
                case DriverNotificationType.StationaryRedFlag:
                case DriverNotificationType.StationaryBlueFlag:
                case DriverNotificationType.FlashingWhiteFlag:
                case DriverNotificationType.StationaryWhiteFlag:
                case DriverNotificationType.SlowBoard:
                case DriverNotificationType.ClearGrid:
                case DriverNotificationType.CikStartLights:
                case DriverNotificationType.CikStartAbort:
                    // All the stacked labels above share this single return. Deleting any one
                    // label moves that member into the default branch.
                    return true;

                // Catches every member not listed above. It also catches any out-of-range value,
                // so it never throws.
                default:
                    return false;
            }
        }

    }
}
