/*
 * Names four session list kinds, and every other member is an alias sharing the value of Session
 * (1), Merge (2) or Break (3).
 */
namespace ObriNoService.Contracts.Dto
{
    /// <summary>
    /// Unknown is 0, so it is the default.
    /// </summary>
    public enum SessionListTypeInfo
    {
        Unknown,
        Session,
        Merge,
        Break,
        /// <summary>
        /// Aliases share values, so converting one to a string may give back any of the names that
        /// have the same value.
        /// </summary>
        Individual = Session,
        Race = Session,
        SessionTest = Session,
        QualifyingSession = Session,
        Standard = Session,
        Competition = Session,
        Performance = Session,
        Result = Session,
        Sm = Break,
        Qualifying = Merge,
        QualifyingMerge = Merge,
        MergedSession = Merge,
        Combined = Merge
    }
}
