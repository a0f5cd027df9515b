/*
 * A timing device that also streams auxiliary messages.
 */
using System;

namespace RaceManagement.Timing.Engine.Interface
{
    public interface IPhotocell: ITimingDevice, IDisposable
    {
        IObservable<AuxMessage> AuxMessageReceived { get; }
    }
}
