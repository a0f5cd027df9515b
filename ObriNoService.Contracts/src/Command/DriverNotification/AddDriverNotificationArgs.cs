/*
 * A request that adds a notification for one competitor in a session. It gives both the
 * RaceCompetitorId and the CompetitorNumber string, along with a comment and a
 * DriverNotificationType, and its reply holds only the base fields.
 */
using ObriNo.Core.Enums;

namespace ObriNoService.Contracts.Command.DriverNotification
{
    public class AddDriverNotificationArgs : CommandArgsBase<AddDriverNotificationArgs.Response>
    {
        public static readonly string Command = "NOT_ADDDN";

        public int SessionId { get; set; }

        public int RaceCompetitorId { get; set; }

        public string CompetitorNumber { get; set; }

        public string Comment { get; set; }

        public DriverNotificationType DriverNotificationType { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get { return AddDriverNotificationArgs.Command; }
            }
        }
    }
}
