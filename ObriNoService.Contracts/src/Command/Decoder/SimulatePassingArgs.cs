/*
 * A request naming a transponder number and a timestamp held as a long integer, with a reply that
 * holds only the base response fields and the shared command identifier.
 */
using ObriNoService.Contracts.Dto.Decoder;
using System.Text;

namespace ObriNoService.Contracts.Command.Decoder
{
    public class SimulatePassingArgs : CommandArgsBase<SimulatePassingArgs.Response>
    {
        public static readonly string Command = "SIMULPASS";

        public int TransponderNumber { get; set; }

        public long Timestamp { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get { return SimulatePassingArgs.Command; }
            }
        }
    }
}
