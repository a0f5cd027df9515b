/*
 * Names three time sync modes; None is zero, so an unset field reads as None.
 */
namespace ObriNoService.Contracts.Dto.Decoder
{
    public enum TimeSyncModeInfo { None, Hardware, Software }
}
