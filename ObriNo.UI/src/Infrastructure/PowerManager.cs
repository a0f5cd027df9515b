using System;
using System.Runtime.InteropServices;

namespace ObriNo.UI.Infrastructure
{
    /// <summary>
    /// Asks Windows to keep the display and/or the system awake; continuous requests last until
    /// disposed.
    /// </summary>
    public class PowerManager : IDisposable
    {
        [Flags]
        public enum ExecutionState : uint
        {
            SystemRequired = 0x00000001,
            DisplayRequired = 0x00000002,
            AwayModeRequired = 0x00000040,
            Continuous = 0x80000000
        }

        private readonly bool _continuous;
        private bool _disposed;

        public PowerManager(ExecutionState state, bool continuous)
        {
            _continuous = continuous;
            SetThreadExecutionState(continuous ? state | ExecutionState.Continuous : state);
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // Clearing the continuous request lets the system sleep and the display turn off again.
            if (_continuous)
            {
                SetThreadExecutionState(ExecutionState.Continuous);
            }
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern ExecutionState SetThreadExecutionState(ExecutionState flags);
    }
}
