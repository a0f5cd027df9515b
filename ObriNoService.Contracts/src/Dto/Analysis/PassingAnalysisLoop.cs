namespace ObriNoService.Contracts.Dto.Analysis
{
    /// <summary>
    /// Passings of one loop, for signal analysis.
    /// </summary>
    public class PassingAnalysisLoop
    {
        public int LoopId { get; set; }
        public string LoopName { get; set; }
        public PassingAnalysisPassing[] Passings { get; set; }
    }
}
