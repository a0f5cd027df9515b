namespace ObriNo.Core.Enums
{
    /// <summary>
    /// Kind of a booked event read from a booking system.
    /// </summary>
    public enum ImportEventType
    {
        /// <summary>
        /// Any type other than a race or a test.
        /// </summary>
        Practice = 0,

        Race = 1,
        Test = 2
    }
}
