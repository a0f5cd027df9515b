namespace ObriNoService.Contracts.Dto
{
    /// <summary>
    /// Standard is 0 and is the default; reordering would change stored or serialized numeric
    /// values.
    /// </summary>
    public enum TimingButtonsStyleInfo
    {
        Standard,
        Corporate,
        Rm = Standard,
        Traditional = Standard,
        Rental = Corporate,
        Arrive = Corporate
    }
}
