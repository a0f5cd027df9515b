namespace ObriNo.Core.Enums
{
    /// <summary>
    /// How a competitor is excluded from a meeting. None is the placeholder before a choice is
    /// made.
    /// </summary>
    public enum ExcludeFromMeetingType
    {
        None = 0,
        /// <summary>
        /// Excluded from the meeting (penalty type 6).
        /// </summary>
        Exclude = 1,

        /// <summary>
        /// Disqualified, with a handicap (penalty type 9).
        /// </summary>
        Disqualify = 2
    }
}
