/*
 * The counterpart of AddNotificationFlagArgs, with the same SessionId and FlagType fields, for
 * clearing a flag of that type from a session. The reply holds only the base fields.
 */
using ObriNo.Core.Enums;
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command.DriverNotification
{
    public class ClearNotificationFlagArgs : CommandArgsBase<ClearNotificationFlagArgs.Response>
    {
        public static readonly string Command = "NOT_CLRFLG";

        public int SessionId { get; set; }
        
        public NotificationFlagTypeInfo FlagType { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get { return ClearNotificationFlagArgs.Command; }
            }
        }
    }
}
