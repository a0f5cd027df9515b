using System.IO;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.MigraDoc.DocumentObjectModel.Shapes;
using MigraDocCore.DocumentObjectModel.Tables;
using PdfSharpCore.Utils;
using SixLabors.ImageSharp.PixelFormats;
using Image = MigraDocCore.DocumentObjectModel.Shapes.Image;

namespace ObriNo.Reports
{
    /// <summary>
    /// Adds images by file name, as the reports do. MigraDocCore takes an image source, read
    /// from the file when it is added, rather than a file name. Paths written with "\" are read
    /// with the machine's separator. A file that is not there adds nothing: the image returned
    /// then belongs to no document, so the report still renders, without that image.
    /// </summary>
    public static class ImageExtensions
    {
        private static readonly object ImplLock = new object();

        public static Image AddImage(this Cell cell, string fileName)
        {
            var source = FromFile(fileName);
            return source == null ? new Image() : cell.AddImage(source);
        }

        public static Image AddImage(this Paragraph paragraph, string fileName)
        {
            var source = FromFile(fileName);
            return source == null ? new Image() : paragraph.AddImage(source);
        }

        public static Image AddImage(this HeaderFooter headerFooter, string fileName)
        {
            var source = FromFile(fileName);
            return source == null ? new Image() : headerFooter.AddImage(source);
        }

        private static ImageSource.IImageSource FromFile(string fileName)
        {
            var path = (fileName ?? string.Empty).Replace('\\', Path.DirectorySeparatorChar);
            if (!File.Exists(path))
                return null;

            lock (ImplLock)
            {
                if (ImageSource.ImageSourceImpl == null)
                    ImageSource.ImageSourceImpl = new ImageSharpImageSource<Rgba32>();
            }
            return ImageSource.FromFile(path);
        }
    }
}
