using System;

namespace ObriNo.Core.Enums
{
    /// <summary>
    /// What an auxiliary input (photocell or manual trigger) signalled. Several flags can be set at
    /// once.
    /// </summary>
    [Flags]
    public enum AuxInputFlag
    {
        None = 0,
        /// <summary>
        /// A manual trigger.
        /// </summary>
        Manual = 1,

        Start = 2,
        Stop = 4,
        Green = 8,
        Yellow = 16,
        Red = 32,
        Finish = 64,
        FalseStart = 128,
        /// <summary>
        /// The REI2 trigger is armed.
        /// </summary>
        Rio2TriggerReady = 256,

        /// <summary>
        /// The REI2 asked for its timer to be changed.
        /// </summary>
        ProTimerChangeRequested = 512,

        Rio2Channel3 = 1024,
        Rio2Channel4 = 2048,
        Rio2Channel5 = 4096,
        Rio2Channel6 = 8192
    }
}
