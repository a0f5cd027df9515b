namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Upload Article on Championship Table
    /// </summary>
    public class UploadChampionshipTableArgs : CommandArgsBase<UploadChampionshipTableArgs.Response>
    {
        /// <summary>
        /// Arguments for the UPLDCHMPTBL command. Only the championship ID is sent. The explicit
        /// constructor chains to the base constructor so that creating the object during
        /// deserialization still goes through CommandArgsBase.
        /// </summary>
        public UploadChampionshipTableArgs() : base() { }

        /// <summary>
        /// The integer ID of the UploadChampionshipTable command.
        /// </summary>
        /// 
        public static readonly string Command = "UPLDCHMPTBL";

        /// <summary>
        /// The integer Id of the Championship for the Table
        /// </summary>
        public int ChampionshipId { get; set; }


        /// <summary>
        /// Response object to acknowledge execution of an UploadChampionshipTable command.
        /// </summary>
        public class Response : CommandResponseBase
        {
            /// <summary>
            /// Explicit parameterless constructor that chains to CommandResponseBase, so a
            /// deserialized response passes through its setup.
            /// </summary>
            public Response() : base() { }
            /// <summary>
            /// The integer ID of the UploadChampionshipTable command.
            /// </summary>
            /// 
            public override string CommandId => Command;
        }
    }
}
