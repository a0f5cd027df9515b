namespace ObriNo.Core.Enums
{
    /// <summary>
    /// Order of the competitors in a competitor result report.
    /// </summary>
    public enum CompetitorResultSort
    {
        /// <summary>
        /// By finishing position.
        /// </summary>
        Position = 0,

        /// <summary>
        /// By competitor number.
        /// </summary>
        Number = 1
    }
}
