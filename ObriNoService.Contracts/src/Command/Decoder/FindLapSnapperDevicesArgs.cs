/*
 * A parameterless command whose reply returns an array of LapSnapperDevice records. The reply's
 * CommandId reads the shared static Command field, so request and reply carry one identifier.
 */
using System.Text;
using ObriNoService.Contracts.Dto.Decoder;

namespace ObriNoService.Contracts.Command.Decoder
{
    public class FindLapSnapperDevicesArgs : CommandArgsBase<FindLapSnapperDevicesArgs.Response>
    {
        public static readonly string Command = "FINDLPSNPDEV";

        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get { return FindLapSnapperDevicesArgs.Command; }
            }

            public LapSnapperDevice[] Devices { get; set; }
        }
    }
}
