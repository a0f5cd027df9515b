/*
 * Sends an image as a file name plus raw bytes and gets back a Dto.ImageInfo. Its shape matches
 * AddSignatureImageArgs and differs only in the command code.
 */
namespace ObriNoService.Contracts.Command
{
    public class AddReportImageArgs : CommandArgsBase<AddReportImageArgs.Response>
    {
        public static readonly string Command = "ADDRPTIMG";

        public class Response : CommandResponseBase
        {
            public override string CommandId => AddReportImageArgs.Command;
            public Dto.ImageInfo ImageInfo { get; set; }
        }

        public string FileName { get; set; }
        public byte[] ImageData { get; set; }
    }
}
