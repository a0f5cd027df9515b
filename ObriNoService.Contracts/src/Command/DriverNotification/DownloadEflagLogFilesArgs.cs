/*
 * A parameterless request whose reply names the log files by a LogFilePath string rather than
 * carrying the file contents themselves.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command.DriverNotification
{
    public class DownloadEflagLogFilesArgs : CommandArgsBase<DownloadEflagLogFilesArgs.Response>
    {
        public static readonly string Command = "NOT_GETEFLGLOGS";

        

        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get { return DownloadEflagLogFilesArgs.Command; }
            }

            public string LogFilePath { get; set; }
        }
    }
}
