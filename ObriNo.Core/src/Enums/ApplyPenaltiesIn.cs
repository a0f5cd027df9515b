namespace ObriNo.Core.Enums
{
    /// <summary>
    /// Order in which a promoter applies penalties to a result.
    /// </summary>
    public enum ApplyPenaltiesIn
    {
        /// <summary>
        /// In the order the penalties were issued.
        /// </summary>
        OrderIssued = 0,

        /// <summary>
        /// From last to first in the finishing order; a place penalty stops behind a competitor
        /// that started behind with as many place penalties.
        /// </summary>
        RaceFinish = 1
    }
}
