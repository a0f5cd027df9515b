namespace RaceManagement.Core.Model.Display
{
    /// <summary>
    /// The make of a single line lap counter; the numbers match the service contract's values.
    /// </summary>
    public enum SingleLineDisplayModel
    {
        NotSet = 0,
        TagHL980 = 1,
        PloyCompPower = 2,
        LedSynergyLumin = 3,
        RotaryE2000 = 4,
        StByronSigma3000DN = 5,
        SpSystemsAlgeSq3VT100 = 6,
        StByronSigma3000TNO = 7
    }
}
