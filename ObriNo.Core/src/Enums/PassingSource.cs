namespace ObriNo.Core.Enums
{
    /// <summary>
    /// Where a passing came from. Stored with each passing.
    /// </summary>
    public enum PassingSource
    {
        Unknown = 0,
        /// <summary>
        /// A transponder passing from a decoder.
        /// </summary>
        Transponder = 1,

        /// <summary>
        /// Entered by hand.
        /// </summary>
        Manual = 2,

        /// <summary>
        /// Made from a photocell input.
        /// </summary>
        Photocell = 3,

        CompetitorFile = 4,
        /// <summary>
        /// Made by the simulator or a replay.
        /// </summary>
        Simulator = 5,

        /// <summary>
        /// A lap forced by the operator.
        /// </summary>
        RootUser = 6,

        /// <summary>
        /// A lap forced by an event.
        /// </summary>
        EventOk = 7,

        /// <summary>
        /// A raw decoder passing.
        /// </summary>
        RawPassing = 8,

        /// <summary>
        /// Read from a LapSnapper screen.
        /// </summary>
        ScreenCapture = 9,

        /// <summary>
        /// X2 transponder types; their signal is reported in dBm.
        /// </summary>
        MyLapsGeneric = 10,

        MyLapsHafniumB = 11,
        MyLapsBeta = 12,
        EidsStandard = 13,
        EidsNxt = 14,
        EidsNxtA = 15,
        EidsNxtB = 16,
        EidsNxtC = 17,
        EidsLatest = 18,
        EidsGeneric = 19,
        Decoder1 = 20,
        DecoderDriverProvidedPrimaryTx = 21,
        DecoderDriverProvidedSecondaryTx = 22,
        MyLapsDriverProvidedPrimaryTx = 23,
        Decoder3SignalPrimaryTx = 24,
        Decoder3SignalSecondaryTx = 25,
        Decoder3DriverProvidedPrimaryTx = 26,
        Decoder3DriverProvidedSecondaryTx = 27,
        CustomtronikCustomisation = 28,
        GeneratedRace2driverlink = 29
    }
}
