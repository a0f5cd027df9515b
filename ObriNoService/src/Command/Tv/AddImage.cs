/*
 * Registers the add-image command, which writes the supplied bytes into a tvimages folder under
 * the application data path and then announces the file through the messenger. The requested file
 * name is resolved against that folder and rejected if it lands outside it.
 */
using System;
using System.IO;
using ObriNoService.Contracts.Command.Tv;
using ObriNoService.Contracts.Notification;
using ObriNo.Core;
using ObriNo.Core.Infrastructure;
using NHibernate;

namespace ObriNoService.Command.Tv
{
    public class AddImage : CommandBase <AddImageArgs, AddImageArgs.Response, AddImageImpl>
    {
        public override string Name => AddImageArgs.Command;
    }

    public class AddImageImpl:CommandImplBase<AddImageArgs, AddImageArgs.Response>
    {
        private readonly IMessenger _messenger;
        private readonly ISession _nhSession;

        public AddImageImpl(ISession nhSession, IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        public override AddImageArgs.Response Execute(AddImageArgs args)
        {
            var directory = new DirectoryInfo(PrivenexFolders.GetAppDataPath("tvimages"));
            if (!directory.Exists)
            {
                directory.Create();
            }
            // The single trailing separator makes the prefix check match only paths inside the
            // folder. A base ending in tvimages\ does not match tvimages2\a.png, and a name like
            // ..\a.png resolves outside the folder and throws.
            var basePath = directory.FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(Path.Combine(basePath, args.FileName));
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Invalid image file name " + args.FileName);
            }
            var file = new FileInfo(fullPath);

            // FileInfo.Create overwrites an existing file of the same name, so adding an image
            // again replaces it.
            using(var fileStream = file.Create())
            {
                fileStream.Write(args.ImageData, 0, args.ImageData.Length); 
                fileStream.Flush();
            }

            _messenger.Send(new TvImageAdded{FileName = args.FileName});

            return Success(new AddImageArgs.Response());
        }
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
