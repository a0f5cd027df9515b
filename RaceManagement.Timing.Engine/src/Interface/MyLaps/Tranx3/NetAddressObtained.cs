/*
 * Byte code for how the network address was obtained; no member has the value zero.
 */
namespace RaceManagement.Timing.Engine.Interface.MyLaps.Tranx3
{
    public enum NetAddressObtained: byte
    {
        Static = 1,
        Dhcp = 2,
        Apipa = 3,
    }
}
