namespace ObriNo.Core.Enums
{
    /// <summary>
    /// How the counted scores of a competitor are merged into one result.
    /// </summary>
    public enum MergeOptions
    {
        /// <summary>
        /// The best counted score.
        /// </summary>
        BestScore = 0,

        /// <summary>
        /// The average of the counted scores, rounded to a whole number.
        /// </summary>
        Average = 1,

        /// <summary>
        /// The total of the counted scores.
        /// </summary>
        Sum = 2,

        /// <summary>
        /// The counted score of the latest session.
        /// </summary>
        LastScore = 3
    }
}
