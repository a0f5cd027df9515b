/*
 * Decoder type codes held in a byte; values jump from 1 to 17, so the codes are not contiguous.
 */
namespace RaceManagement.Timing.Engine.Interface.MyLaps.Tranx3
{
    public enum DecoderType: byte
    {
        Unknown  = 0,
        AmbRc = 1,        
        AmbMx = 17,         
        TranX = 18,       
        TranxPro = 19,      
        ChipX = 20,         
    } 
}
