/*
 * Lists the gif, jpg and png files in the application data folder named images, as names and full
 * paths sorted by file name. The folder is created when it is absent, so the first call returns an
 * empty list instead of failing. No session is used, so there is nothing to dispose.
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
    /// Ties the command name from the args contract to GetReportImagesImpl.
    /// </summary>
    public class GetReportImages : CommandBase<GetReportImagesArgs, GetReportImagesArgs.Response, GetReportImagesImpl>
    {
        public override string Name => GetReportImagesArgs.Command;
    }

    public class GetReportImagesImpl : CommandImplBase<GetReportImagesArgs, GetReportImagesArgs.Response>
    {
        public override GetReportImagesArgs.Response Execute(GetReportImagesArgs args)
        {
            var path = PrivenexFolders.GetAppDataPath(@"images");
            var dir = new DirectoryInfo(path);
            // Creating the folder here keeps GetFiles from failing on a missing directory.
            if (!dir.Exists)
            {
                dir.Create();
            }

            // The three extension lists are joined before sorting, so the order is by name across
            // all types. For example, b.gif comes after a.png.
            var images = dir.GetFiles("*.gif").Concat(dir.GetFiles("*.jpg")).Concat(dir.GetFiles("*.png"))
                .OrderBy(f => f.Name).Select(i => new ImageInfo {
                    Name = i.Name,
                    FullPath = i.FullName,
                })
                .ToArray();
            
            return Success(new GetReportImagesArgs.Response
            {
                Images = images
            });
        }
    }
}
