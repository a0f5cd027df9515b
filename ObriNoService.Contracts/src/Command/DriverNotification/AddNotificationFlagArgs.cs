/*
 * A request that adds a flag of the given NotificationFlagTypeInfo to a whole session without
 * naming any competitor. The reply carries only the base response fields and the command
 * identifier.
 */
using ObriNo.Core.Enums;
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command.DriverNotification
{
    public class AddNotificationFlagArgs : CommandArgsBase<AddNotificationFlagArgs.Response>
    {
        public static readonly string Command = "NOT_ADDFLG";

        public int SessionId { get; set; }

        public NotificationFlagTypeInfo FlagType { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get { return AddNotificationFlagArgs.Command; }
            }
        }
    }
}
