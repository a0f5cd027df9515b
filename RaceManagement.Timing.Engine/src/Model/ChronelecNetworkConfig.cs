namespace RaceManagement.Timing.Engine.Model
{
    /// <summary>
    /// The app data file the Chronelec connection settings are kept in.
    /// </summary>
    public static class ChronelecNetworkConfig
    {
        public const string CHRONELEC_DATA_FILE = "chronelec.dat";
    }
}
