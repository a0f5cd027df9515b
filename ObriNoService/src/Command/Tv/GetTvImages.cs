/*
 * Lists the GIF, JPG and PNG files in the application's tvimages data folder, creating the folder
 * first if absent, and returns their names and full paths sorted by file name.
 */
using System.IO;
using System.Linq;
using ObriNo.Core.Infrastructure;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Command.Tv
{
    public class GetTvImages : CommandBase<GetTvImagesArgs, GetTvImagesArgs.Response, GetTvImagesImpl>
    {
        public override string Name => GetTvImagesArgs.Command;
    }

    public class GetTvImagesImpl : CommandImplBase<GetTvImagesArgs, GetTvImagesArgs.Response>
    {
        public override GetTvImagesArgs.Response Execute(GetTvImagesArgs args)
        {
            var dPath = PrivenexFolders.GetAppDataPath("tvimages");
            var d = new DirectoryInfo(dPath);

            if (!d.Exists)
            {
                // Creating the folder keeps GetFiles from throwing on a missing directory.
                d.Create();
            }

            // Each pattern is queried separately and the results concatenated; an empty folder
            // yields an empty array, not null.
            var imgs = d.GetFiles("*.gif").Concat(d.GetFiles("*.jpg")).Concat(d.GetFiles("*.png"))
                .OrderBy(f => f.Name)
                .Select(i => new ImageInfo
                {
                    Name = i.Name,
                    FullPath = i.FullName
                }).ToArray();

            return Success(new GetTvImagesArgs.Response { Images = imgs });
        }
    }
}
