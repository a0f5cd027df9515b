namespace ObriNo.Core.Enums
{
    /// <summary>
    /// Photocell connected to the timing beside the decoders.
    /// </summary>
    public enum ExternalPhotocellType
    {
        None = 0,
        /// <summary>
        /// A Microgate REI2 timer.
        /// </summary>
        Rei2 = 1
    }
}
