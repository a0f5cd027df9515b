/*
 * Copies the syslog files from the first eflag display into a temp folder named for the current
 * date, then returns that folder's path. The display's address must start with an IP address, and
 * the folder is created if it is missing.
 */
using System;
using System.Linq;
using System.Net;
using ObriNo.Core.Infrastructure;
using ObriNoService.Command.Displays;
using ObriNoService.Contracts.Command.DriverNotification;
using ObriNoService.Displays;
using RaceManagement.Timing.Engine;

namespace ObriNoService.Command.DriverNotification
{
    public class DownloadEflagLogFiles :
        CommandBase<DownloadEflagLogFilesArgs, DownloadEflagLogFilesArgs.Response, DownloadEflagLogFilesImpl>
    {
        public override string Name => DownloadEflagLogFilesArgs.Command;
    }

    public class DownloadEflagLogFilesImpl : CommandImplBase<DownloadEflagLogFilesArgs, DownloadEflagLogFilesArgs.Response>
    {
        private readonly IDisplayManager _displays;
        
        public DownloadEflagLogFilesImpl(IDisplayManager displays)
        {
            _displays = displays;
        }

        public override DownloadEflagLogFilesArgs.Response Execute(DownloadEflagLogFilesArgs args)
        {
            var displayingComponent = _displays.Displays.Select(d => d.Item2).OfType<PrivenexEFlagNotificationDisplay>().FirstOrDefault();
            if (displayingComponent == null )
            {
                throw new Exception("PrivenexEFlagNotificationDisplay not found");
            }

            var addressParts = displayingComponent.Address.Split(':');
            if (addressParts.Length < 1 || !IPAddress.TryParse(addressParts[0], out IPAddress ipaddr))
            {
                throw new Exception($"Invalid address ({displayingComponent.Address})");
            }

            var eflag = new EflagAdminClient();
            var tempPath = PrivenexFolders.GetTempDirectory();
            // The folder is keyed by DateTime.Today, so every download on the same day writes into
            // the same folder, e.g. eflag/2024-05-01 under the temp directory.
            var logFilePath = System.IO.Path.Combine(tempPath, "eflag", DateTime.Today.Date.ToString("yyyy-MM-dd"));
            if (!System.IO.Directory.Exists(logFilePath))
            {
                System.IO.Directory.CreateDirectory(logFilePath);
            }

            // Only files in /var/log whose names start with "syslog" are fetched, such as syslog
            // and syslog.1.
            eflag.GetFiles(ipaddr, "/var/log", logFilePath, fn => fn.StartsWith("syslog"));
            return Success(new DownloadEflagLogFilesArgs.Response{LogFilePath = logFilePath});
        }
    }
}
