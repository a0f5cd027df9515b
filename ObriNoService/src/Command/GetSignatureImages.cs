/*
 * Lists the gif, jpg and png files in the application data folder named signatures, as names and
 * full paths sorted by file name. The folder is created when it is absent, so the first call
 * returns an empty list. This follows the same steps as the report images command, with only the
 * folder name changed.
 */
using System.IO;
using System.Linq;
using ObriNo.Core.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using ObriNoService.Extensions;
using NHibernate.Criterion;
using RaceManagement.Core.Data;
using RaceManagement.Core.Model.Penalties;

namespace ObriNoService.Command
{
    /// <summary>
    /// Ties the command name from the args contract to GetSignatureImagesImpl.
    /// </summary>
    public class GetSignatureImages : CommandBase<GetSignatureImagesArgs, GetSignatureImagesArgs.Response, GetSignatureImagesImpl>
    {
        public override string Name => GetSignatureImagesArgs.Command;
    }

    public class GetSignatureImagesImpl : CommandImplBase<GetSignatureImagesArgs, GetSignatureImagesArgs.Response>
    {
        public override GetSignatureImagesArgs.Response Execute(GetSignatureImagesArgs args)
        {
            var path = PrivenexFolders.GetAppDataPath(@"signatures");
            var dir = new DirectoryInfo(path);
            // Creating the folder here keeps GetFiles from failing on a missing directory.
            if (!dir.Exists)
            {
                dir.Create();
            }

            // All matches are joined before sorting, so gif, jpg and png files are interleaved by
            // name rather than grouped by type.
            var images = dir.GetFiles("*.gif").Concat(dir.GetFiles("*.jpg")).Concat(dir.GetFiles("*.png"))
                .OrderBy(f => f.Name).Select(i => new ImageInfo {
                    Name = i.Name,
                    FullPath = i.FullName,
                })
                .ToArray();
            
            return Success(new GetSignatureImagesArgs.Response
            {
                Images = images
            });
        }
    }
}
