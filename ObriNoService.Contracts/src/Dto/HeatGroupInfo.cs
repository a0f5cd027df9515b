namespace ObriNoService.Contracts.Dto
{
    /// <summary>
    /// Named set of competitor groups that run heats together.
    /// </summary>
    public class HeatGroupInfo
    {
        public string Name { get; set; }
        public CompetitorGroupInfo[] Groups { get; set; }
    }
}
