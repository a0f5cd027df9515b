/*
 * Asks for the TV images and takes no inputs. The Response reports the shared command code and
 * returns ImageInfo entries.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    public class GetTvImagesArgs : CommandArgsBase<GetTvImagesArgs.Response>
    {
        public static readonly string Command = "GETTVIMGS";

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
            public ImageInfo[] Images { get; set; }
        }
    }
}
