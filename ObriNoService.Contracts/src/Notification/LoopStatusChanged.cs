/*
 * Notification payload with a constant Key, wrapping one LoopInfo object.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Notification
{
    public class LoopStatusChanged
    {
        public const string Key = "N_LOOPSTSCHG";

        public LoopInfo Loop { get; set; }
    }
}
