/*
 * Per-group grid generation settings: heats per driver, maximum grid size and whether groups are
 * kept together.
 */
namespace ObriNoService.Contracts.Dto.Template
{
    public class GridGenerationOptions
    {
        public string GroupName { get; set; }
        public int HeatsPerDriver { get; set; }
        public int MaxOnGrid { get; set; }
        public bool KeepGroupsTogether { get; set; }
    }
}
