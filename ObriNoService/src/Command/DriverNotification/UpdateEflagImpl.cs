/*
 * Installs a packaged eflag build on the first eflag display, then reboots that display. The
 * package is a zip named after the requested display size, found in an eflag folder beside the
 * running assembly. It is unpacked into a new temp folder, uploaded to the device's file folder,
 * and the device is then rebooted.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using ObriNoService.Command.Displays;
using ObriNoService.Contracts.Command.DriverNotification;
using ObriNoService.Displays;
using RaceManagement.Timing.Engine;

namespace ObriNoService.Command.DriverNotification
{
    public class UpdateEflag : CommandBase<UpdateEflagArgs, UpdateEflagArgs.Response, UpdateEflagImpl>
    {
        public override string Name => UpdateEflagArgs.Command;
    }

    public class UpdateEflagImpl : CommandImplBase<UpdateEflagArgs, UpdateEflagArgs.Response>
    {
        private readonly IDisplayManager _displays;
        
        public UpdateEflagImpl(IDisplayManager displays)
        {
            _displays = displays;
        }

        public override UpdateEflagArgs.Response Execute(UpdateEflagArgs args)
        {
            var displayingComponent = _displays.Displays.Select(d => d.Item2).OfType<PrivenexEFlagNotificationDisplay>().FirstOrDefault();
            if (displayingComponent == null )
            {
                throw new Exception("DriverNotificationDisplay not found");
            }

            // As in the other eflag commands, only a literal IP address before ':' is accepted.
            var addressParts = displayingComponent.Address.Split(':');
            if (addressParts.Length < 1 || !IPAddress.TryParse(addressParts[0], out IPAddress ipaddr))
            {
                throw new Exception($"Invalid address ({displayingComponent.Address})");
            }

            // For example, DisplaySize 7 looks for eflag/7.zip in the directory of the executing
            // assembly.
            var file = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "eflag", $"{args.DisplaySize}.zip");
            if (!File.Exists(file))
            {
                throw new Exception($"Unable to find eflag deployment package for display size {args.DisplaySize}");
            }
            
            // A fresh GUID folder for each run keeps the extraction clear of files from earlier
            // updates.
            string tempFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(tempFolder);
            ZipFile.ExtractToDirectory(file, tempFolder);
            
            // The reboot runs only after UploadFiles returns, so the device restarts with the
            // uploaded files already in place.
            var eflag = new EflagAdminClient();
            eflag.UploadFiles(ipaddr, tempFolder,"/home/pi/eflag_files");
            eflag.Reboot(ipaddr, displayingComponent);
            return Success(new UpdateEflagArgs.Response{});
        }
    }
}
