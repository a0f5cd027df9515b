using System;

namespace ObriNoService
{
    /// <summary>
    /// Held by TimingServer while it runs and disposed when it stops. Kart assignments are made by
    /// the kart commands and the timing engine and broadcast by TimingServer itself; nothing in the
    /// code asks this handler for more.
    /// </summary>
    public class KartAssignmentHandler : IDisposable
    {
        public void Dispose()
        {
        }
    }
}
