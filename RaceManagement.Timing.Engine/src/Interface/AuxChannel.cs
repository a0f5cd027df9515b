/*
 * Names the auxiliary input channels, with None fixed at zero and the rest numbered in order from
 * one.
 */
namespace RaceManagement.Timing.Engine.Interface
{
    public enum AuxChannel
    {
        None = 0,
        PhotocellCell1,
        PhotocellCell2,
        Manual,
        TimeSync
    }
}
