/*
 * Asks for every track and takes no inputs. Its Response reports the same command code and returns
 * TrackInfo entries.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    public class GetTracksArgs : CommandArgsBase<GetTracksArgs.Response>
    {
        public static readonly string Command = "GETTRACKS";

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
            public TrackInfo[] Tracks { get; set; }
        }
    }
}
