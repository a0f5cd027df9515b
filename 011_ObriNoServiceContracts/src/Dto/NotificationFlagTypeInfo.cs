namespace ObriNoService.Contracts.Dto
{
    /// <summary>
    /// The numbers are fixed codes with gaps and are not in order. GeneralText is 20 and listed
    /// late. Never renumber a member, and note that 0 has no name.
    /// </summary>
    public enum NotificationFlagTypeInfo
    {
        FlashingGreenFlag=11,
        FlashingRedFlag=12,
        FalseStart=13,
        FlashingBlueFlag=14,
        StationaryYellowFlag=15,
        BattenburgFlag=16,
        SlipperyFlag=17,
        ChequeredFlag=18,
        FinalLap=19,
        StartLights=23,
        RedLights=25,
        FlashingYellow = 26,
        PoleDriverSlowDown=29,
        SlowDown=30,
        StayInFormation=31,
        EnginesOff=32,
        StartEngines=33,
        CikMoveOver=34,
        GeneralText=20,
        FuelBayOpen=40,
        FuelBayClosed=41,
        NationalFlag=42,
        StationaryGreenFlag=52,
        StationaryRedFlag=53,
        StationaryBlueFlag=54,
        FlashingWhiteFlag=55,
        StationaryWhiteFlag=56,
        Slow=57,
        ClearGrid=58,
        TxFail=59,
        ThreeSecPenalty=60,
        FiveSecPenalty=61,
        CikStartLights=62,
        CikStartAbort=63
    }
}
