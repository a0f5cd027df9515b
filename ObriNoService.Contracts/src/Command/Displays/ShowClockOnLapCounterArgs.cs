/*
 * A parameterless command whose reply holds only the base response fields plus a CommandId that
 * returns this class's static Command string.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command.Displays
{
    public class ShowClockOnLapCounterArgs : CommandArgsBase<ShowClockOnLapCounterArgs.Response>
    {
        public static readonly string Command = "SHWLCCLCK";

        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get { return ShowClockOnLapCounterArgs.Command; }
            }
        }
    }
}
