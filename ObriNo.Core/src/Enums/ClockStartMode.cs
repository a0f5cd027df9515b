namespace ObriNo.Core.Enums
{
    /// <summary>
    /// When the race clock of a session starts. Stored by name in the timing settings; the settings
    /// screen lists the modes in this order.
    /// </summary>
    public enum ClockStartMode
    {
        /// <summary>
        /// The clock starts on the first valid passing of the start loop.
        /// </summary>
        FirstPassingReceived = 0,

        /// <summary>
        /// The clock starts when the green flag is given.
        /// </summary>
        GreenFlag = 1,

        /// <summary>
        /// The clock is started by hand.
        /// </summary>
        StartRaceClockClicked = 2
    }
}
