namespace ObriNo.Core.Enums
{
    /// <summary>
    /// Rule deciding which competitors are classified in a result; the type of a promoter's
    /// classification option.
    /// </summary>
    public enum ClassificationOption
    {
        /// <summary>
        /// Every starter is classified.
        /// </summary>
        AllCarsWithNoMinimum = 0,

        MinimumLaps = 1,
        PercentageLapDown = 2,
        PercentageTime = 3
    }
}
