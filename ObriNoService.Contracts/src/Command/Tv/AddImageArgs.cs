namespace ObriNoService.Contracts.Command.Tv
{
    /// <summary>
    /// Arguments for the ADDTVIMG command. The image arrives as raw bytes together with the file
    /// name it will be stored under. Json.NET writes a byte array as a base64 string, so the
    /// message is roughly a third larger than the image itself.
    /// </summary>
    public class AddImageArgs : CommandArgsBase<AddImageArgs.Response>
    {
        /// <summary>
        /// The integer ID of the AddImage command.
        /// </summary>
        /// 
        public static readonly string Command = "ADDTVIMG";

        /// <summary>
        /// Filename of the image to be uploaded
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// Image data in bytes
        /// </summary>
        public byte[] ImageData { get; set; }

        /// <summary>
        /// Response object to return from AddImage command.
        /// </summary>
        public class Response : CommandResponseBase
        {
            /// <summary>
            /// The integer ID of the AddImage command.
            /// </summary>
            /// 
            public override string CommandId => Command;
        }
    }
}
