namespace ObriNo.Core.Enums
{
    /// <summary>
    /// Layout of a printed grid.
    /// </summary>
    public enum GridReportFormat
    {
        /// <summary>
        /// A full sheet.
        /// </summary>
        GridFull = 0,

        /// <summary>
        /// A full sheet printed upside down.
        /// </summary>
        GridFullInverse = 1,

        /// <summary>
        /// A list.
        /// </summary>
        GridList = 2
    }
}
