/*
 * Request and reply contract for a command that sends a transponder id with a long number. Its
 * reply holds nothing beyond what CommandResponseBase holds.
 */
using ObriNoService.Contracts;

namespace ObriNoService.Contracts.Command
{
    public class SaveTransponderArgs : CommandArgsBase<SaveTransponderArgs.Response>
    {
        public int TransponderId { get; set; }
        public int LongNumber { get; set; }

        public static readonly string Command = "SAVETXP";
        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get
                {
                    // Reads the outer static field, so this reply always reports "SAVETXP" as its
                    // CommandId and stays matched to its request.
                    return SaveTransponderArgs.Command;
                }
            }
            public Response()
            {

            }
        }
    }
}
