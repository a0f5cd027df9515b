/*
 * Message carrying a single DateTime, tagged by a constant Key string.
 */
using System;

namespace ObriNoService.Contracts.Notification
{
    public class CircuitSafetyChecksComplete
    {
        public const string Key = "N_CIRCHKCMPLT";
        public DateTime LastCheckDate { get; set; }
    }
}
