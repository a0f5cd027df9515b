/*
 * Record type codes stored as a ushort; Error uses 65535, the largest ushort value, and the other
 * codes have gaps such as 5 to 18.
 */
namespace RaceManagement.Timing.Engine.Interface.MyLaps.Tranx3
{
    public enum P3RecordType: ushort
    {
        Reset = 0,
        Passing = 1,
        Status = 2,
        Version = 3,
        Resend = 4,
        ClearPassings = 5,
        TimeSetting = 18,
        Session = 21,
        NetSettings = 22,
        Ping = 32,
        GetTime = 36,
        GeneralSettings = 40,
        GpsSettings = 48,
        Error = 65535,
    }
}
