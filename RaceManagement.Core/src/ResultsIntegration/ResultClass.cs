namespace RaceManagement.Core.ResultsIntegration
{
    /// <summary>
    /// A class as sent with published results.
    /// </summary>
    public class ResultClass
    {
        public int Id { get; set; }

        public string Code { get; set; }

        public string Name { get; set; }
    }
}
