using System.Linq;

namespace ObriNoService.Contracts.Command.Tools
{
    /// <summary>
    /// Restore the entire database from the active software to point to one stored on the network.
    ///
    /// Settings that are unique to the server will be retained after the restore.
    /// </summary>
    /// 
    public class RestoreDatabaseArgs : CommandArgsBase<RestoreDatabaseArgs.Response>
    {
        /// <summary>
        /// The integer ID of the RestoreDatabase command.
        /// </summary>
        /// 
        public static readonly string Command = "RESTDB";

        /// <summary>
        /// The file to be restored to the server.
        /// </summary>
        public string PathOfFileToRestore { get; set; }

        /// <summary>
        /// Whether to keep localised settings after the restore operation.
        /// </summary>
        public bool RetainLocalSettings { get; set; }

        /// <summary>
        /// Response object to return from RestoreDatabase command.
        /// </summary>
        public class Response : CommandResponseBase
        {
            /// <summary>
            /// The integer ID of the RestoreDatabase command.
            /// </summary>
            /// 
            public override string CommandId => Command;
        }
    }
}
