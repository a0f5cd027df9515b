/*
 * Sets race-time visibility with a single flag. The request names no event or session, so no id in
 * it limits where the setting applies.
 */
namespace ObriNoService.Contracts.Command
{
    public class SetRaceTimeVisibilityArgs : CommandArgsBase<SetRaceTimeVisibilityArgs.Response>
    {
        public bool ShowRaceTime { get; set; }

        public static readonly string Command = "CHGRACETMVIS";
        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get
                {
                    return SetRaceTimeVisibilityArgs.Command;
                }
            }
            public Response()
            {

            }
        }
    }
}
