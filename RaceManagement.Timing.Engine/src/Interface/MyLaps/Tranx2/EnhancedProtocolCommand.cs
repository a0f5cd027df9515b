/*
 * Command codes for the enhanced protocol, each fixed to an explicit hexadecimal value.
 */
namespace RaceManagement.Timing.Engine.Interface.MyLaps.Tranx2
{
    public enum EnhancedProtocolCommand
    {
        ResendRecord = 0x02,
        SetTime  = 0x09,
        GetTime = 0x0A,
        ResendPassing = 0x0D,
        AskVersion = 0x21,
    }
}
