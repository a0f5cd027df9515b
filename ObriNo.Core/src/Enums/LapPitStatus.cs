namespace ObriNo.Core.Enums
{
    /// <summary>
    /// Whether a competitor lap went through the pit lane.
    /// </summary>
    public enum LapPitStatus
    {
        None = 0,
        /// <summary>
        /// The competitor is in the pits.
        /// </summary>
        EnterPitLane = 1,

        /// <summary>
        /// The competitor left the pits on this lap.
        /// </summary>
        LeavePitLane = 2,

        /// <summary>
        /// The lap went through the pit lane.
        /// </summary>
        VIA = 3
    }
}
