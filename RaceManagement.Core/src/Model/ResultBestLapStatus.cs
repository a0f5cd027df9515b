namespace RaceManagement.Core.Model
{
    /// <summary>
    /// What a confirmed result's best lap counts as for lap records. 0 means not yet worked out.
    /// A new session record stays unconfirmed until it is accepted as a track record, or ignored.
    /// </summary>
    public enum ResultBestLapStatus
    {
        None = 0,
        NewSessionRecord,
        Valid,
        Proposed,
        Accepted,
        Ignored,
        Overridden,
        TrackRecord,
        Unconfirmed = NewSessionRecord,
        Confirmed = Accepted,
        Ignore = Ignored,
    }
}
