namespace ObriNo.Core.Enums
{
    /// <summary>
    /// Key of a timing setting. Settings are stored with the key as their id and read back by name,
    /// so keys are never renamed and existing keys keep their values.
    /// </summary>
    public enum TimingSettingKey
    {
        TimingEngineId = 0,
        TimingName = 1,
        MasterTimingAddress = 2,
        PrivenexServerAddress = 3,
        SystemModeSetting = 4,
        IsfirstRun = 5,
        PlayBeep = 6,
        BeepVolume = 7,
        ShowWeather = 8,
        ShowClockWhenIdle = 9,
        ShowNotificationsPanel = 10,
        DisplayAdvance = 11,
        AutoResetClockOnFalseStart = 12,
        TimingButtonsStyle = 13,
        EnableMaintenance = 14,
        UseTransponderMap = 15,
        ClockStartMode = 16,
        DetailViewState = 17,
        ShowPrivateReleases = 18,
        BumperReportFooterText = 19,
        IgnoreKartTimeout = 20,
        PhotocellMatchThreshold = 21,
        DecoderTimeSyncMode = 22,
        AutoStartFromPhotocell = 23,
        EnableTkzExport = 24,
        TkzBucketName = 25,
        TkzAccessKey = 26,
        TkzSecret = 27,
        TagServerAddress = 28,
        TagServerUsername = 29,
        TagServerPassword = 30,
        MyLapsConnectionAddress = 31,
        MyLapsConnectionUsername = 32,
        MyLapsConnectionPassword = 33,
        LapCounterUsesTxMap = 34,
        ManualKartAssignment = 35,
        TXMAP_ENABLED = 36,
        RespectFlagsWhenDriverPressesStart = 37,
        FastRaceTiming = 38
    }
}
