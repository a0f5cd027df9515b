/*
 * Image entry with a name and a full path.
 */
namespace ObriNoService.Contracts.Dto
{
    public class ImageInfo
    {
        public string Name { get; set; }
        public string FullPath { get; set; }
    }
}
