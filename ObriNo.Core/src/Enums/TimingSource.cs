namespace ObriNo.Core.Enums
{
    /// <summary>
    /// Primary source of timing for an event.
    /// </summary>
    public enum TimingSource
    {
        /// <summary>
        /// Decoder passings.
        /// </summary>
        Passing = 0,

        /// <summary>
        /// Photocell inputs.
        /// </summary>
        Photocell = 1
    }
}
