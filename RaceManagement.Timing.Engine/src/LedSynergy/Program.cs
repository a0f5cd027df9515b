/*
 * Display program codes stored as a ushort, the same type the play-selected-program import takes
 * by reference.
 */
namespace RaceManagement.Timing.Engine.LedSynergy
{
    public enum Program: ushort
    {
        /// <summary>
        /// Numbering starts at 0x0001, so the default value zero matches no program.
        /// </summary>
        Blank = 0x0001,
        ConeWarning = 0x0002,
        KerbWarning = 0x0003,
        ContactWarning = 0x0004,
        GeneralWarning = 0x0005,
        BlackFlag = 0x0006,
        Penalty = 0x0007,
        Mechanical = 0x0008,
        GreenFlag = 0x0009,
        RedFlag = 0x000A,
        FalseStart = 0x000B,
        BlueFlag = 0x000C,
        YellowFlag = 0x000D,
        BattenburgFlag = 0x000E,
        SlipperyFlag = 0x000F,
        ChequeredFlag = 0x0010,
        TimeAndTemp = 0x0011,
        Logo = 0x0012,
        FinalLap = 0x0013,
        GeneralText = 0x0014,

        // additional static programs, which can be sent
        // to return the display to a static state
        StartLights = 0x0015,
        FormationLights = 0x0016,
        RedLights = 0x0017,
        FlashingYellow = 0x0018,
        Visor = 0x0019,
        TrackLimitsWarning = 0x001A,
        ConePenalty = 0x001B,
        FlagsWarning = 0x001C,
    }
}
