/*
 * Plain data holder pairing an integer transponder value with a name.
 */
namespace ObriNoService.Contracts.Dto
{
    public class AdditionalTransponderInfo
    {
        public int Transponder { get; set; }
        public string Name { get; set; }
    }
}
