/*
 * A request that sets one flag point, named by FlagPointId, to a SafetyLightState value. The reply
 * carries nothing beyond the base fields and the command identifier.
 */
using ObriNo.Core.Enums;

namespace ObriNoService.Contracts.Command.Displays
{
    public class SetSafetyLightArgs : CommandArgsBase<SetSafetyLightArgs.Response>
    {
        public static readonly string Command = "SETSFTYLT";

        public int FlagPointId { get; set; }

        public SafetyLightState State { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get { return SetSafetyLightArgs.Command; }
            }
        }
    }
}
