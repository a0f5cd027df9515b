/*
 * Notification payload with a constant Key describing a display: its type, name, enabled and
 * can-enable flags, last error, connection details and new state.
 */
using System;

namespace ObriNoService.Contracts.Notification
{
    public class DisplayStateChanged
    {
        public const string Key = "N_DSPSTCHG";

        public string Type { get; set; }
        public string Name { get; set; }
        public bool Enabled { get; set; }
        public bool CanEnable { get; set; }
        public string LastError { get; set; }
        public string ConnectionDetails { get; set; }
        public string NewState { get; set; }
    }
}
