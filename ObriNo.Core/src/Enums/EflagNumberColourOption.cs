namespace ObriNo.Core.Enums
{
    /// <summary>
    /// Whether an eflag shows competitor colours next to the numbers of a driver notification. None
    /// is not offered as a choice.
    /// </summary>
    public enum EflagNumberColourOption
    {
        None = 0,
        AlwaysShow = 1,
        /// <summary>
        /// Only when more than one competitor in the session has the number.
        /// </summary>
        ShowOnConflict = 2,

        /// <summary>
        /// The numbers are shown in the plain number colour.
        /// </summary>
        DoNotShow = 3,

        /// <summary>
        /// Only when the competitors of the session are in more than one class.
        /// </summary>
        ShowWithClass = 4
    }
}
