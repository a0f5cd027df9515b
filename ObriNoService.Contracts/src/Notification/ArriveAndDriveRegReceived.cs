/*
 * Message carrying an array of ArriveAndDriveBooking values, tagged by a constant Key string.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Notification
{
    public class ArriveAndDriveRegReceived
    {
        public const string Key = "N_ADREGRCVD";

        public ArriveAndDriveBooking[] Bookings { get; set; }
    }
}
