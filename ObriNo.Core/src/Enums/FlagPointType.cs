namespace ObriNo.Core.Enums
{
    /// <summary>
    /// How a flag point of a track is shown.
    /// </summary>
    public enum FlagPointType
    {
        /// <summary>
        /// A safety light at the flag point.
        /// </summary>
        Light = 0,

        /// <summary>
        /// A flag shown in the status bar of the timing screen and on the eflag.
        /// </summary>
        StatusBar = 1
    }
}
