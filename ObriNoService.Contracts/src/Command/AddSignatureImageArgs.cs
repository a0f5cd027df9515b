/*
 * Sends a signature image as a file name plus raw bytes and gets back a Dto.ImageInfo. Its shape
 * matches AddReportImageArgs apart from the command code.
 */
namespace ObriNoService.Contracts.Command
{
    public class AddSignatureImageArgs : CommandArgsBase<AddSignatureImageArgs.Response>
    {
        public static readonly string Command = "ADDSIGIMG";

        public class Response : CommandResponseBase
        {
            public override string CommandId => AddSignatureImageArgs.Command;
            public Dto.ImageInfo ImageInfo { get; set; }
        }

        public string FileName { get; set; }
        public byte[] ImageData { get; set; }
    }
}
