namespace ObriNoService.Contracts.Command.Tools
{
    /// <summary>
    /// Arguments for the BAKUPDB command. When BackupPath is null or empty, the comment on that
    /// property says the backup is written to the default local folder.
    /// </summary>
    public class BackupDatabaseArgs : CommandArgsBase<BackupDatabaseArgs.Response>
    {
        /// <summary>
        /// The integer ID of the BackupDatabase command.
        /// </summary>
        /// 
        public static readonly string Command = "BAKUPDB";

        /// <summary>
        /// The path to store the backup file if not using default local folder.
        /// </summary>
        public string BackupPath { get; set; }

        /// <summary>
        /// Response object to return from BackupDatabase command.
        /// </summary>
        public class Response : CommandResponseBase
        {
            /// <summary>
            /// The integer ID of the BackupDatabase command.
            /// </summary>
            /// 
            public override string CommandId => Command;
        }
    }
}
