/*
 * A request that loads an import event for a promoter from a file sent inline as compressed bytes,
 * together with its file name. The reply returns an ImportEventDetailsInfo.
 */
using ObriNoService.Contracts.Dto.Import;

namespace ObriNoService.Contracts.Command.Import
{
    public class LoadEventFromFileArgs : CommandArgsBase<LoadEventFromFileArgs.Response>
    {
        public static readonly string Command = "LOADIMPEVTFRMFILE";

        public int PromoterId { get; set; }

        public string FileName { get; set; }

        public byte[] CompressedFileData { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get { return LoadEventFromFileArgs.Command; }
            }

            public ImportEventDetailsInfo Event { get; set; }
        }
    }
}
