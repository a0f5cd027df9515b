namespace ObriNoService.Contracts.Dto.Import
{
    /// <summary>
    /// Session durations of one class, overriding the heat settings.
    /// </summary>
    public class DurationSettingsInfo
    {
        public string PracticeDuration { get; set; }
        public string HeatDuration { get; set; }
        public string CFinalDuration { get; set; }
        public string BFinalDuration { get; set; }
        public string FinalDuration { get; set; }
    }
}
