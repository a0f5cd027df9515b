namespace ObriNo.Core.Enums
{
    /// <summary>
    /// Tyre a competitor runs on; the values match TyreTypeInfo.
    /// </summary>
    public enum TyreType
    {
        None = 0,
        Prime = 1,
        Option = 2,
        Wet = 3
    }
}
