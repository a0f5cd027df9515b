namespace ObriNo.Core.Enums
{
    /// <summary>
    /// Session types; each value is the id of the session type row in the database.
    /// </summary>
    public enum SessionType
    {
        Practice = 1,
        Qualifying = 2,
        Race = 3,
        Heat = 4,
        Final = 7
    }
}
