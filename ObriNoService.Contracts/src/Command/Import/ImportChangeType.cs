namespace ObriNoService.Contracts.Command.Import
{
    /// <summary>
    /// Kind of difference found between a booking and the event's competitor when competitors
    /// are synchronised from the booking system.
    /// </summary>
    public enum ImportChangeType
    {
        NewCompetitor,
        Addition,
        Removal,
        DeletedCompetitor,
        Name,
        NameUpdated,
        Number,
        NumberUpdated,
        SubClass,
        SubClassUpdated,
        Transponder,
        PersonalTransponderUpdated,
        HiredTransponder,
        HireTransponderUpdated,
        Novice,
        NoviceUpdated,
        IsLateEntry,
        LateEntryUpdated,
        IsMember,
        ClubMemberUpdated,
        TeamName,
        TeamNameUpdated,
        ExternalTeamId,
        ExternalTeamIdUpdated,
        Chassis,
        ChassisUpdated,
        Engine,
        EngineUpdated,
        CountryCode,
        CountryUpdated,
        LicenseNumber,
        MotorcycleLicenceUpdated,
        ThirdPartyId,
        ThirdPartyIdUpdated,
        HideOnResults
    }
}
