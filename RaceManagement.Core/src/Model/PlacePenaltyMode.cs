namespace RaceManagement.Core.Model
{
    /// <summary>
    /// How far a place penalty may move a result down: without limit, or never behind the
    /// non-starters or the non-finishers.
    /// </summary>
    public enum PlacePenaltyMode
    {
        NoRestriction,
        InFrontOfNonStarters,
        InFrontOfNonFinishers,
        MinusPlaces = NoRestriction
    }
}
