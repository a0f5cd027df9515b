/*
 * Connection to an X2 system that exposes SDK objects directly. It streams connection state,
 * passings, IO events, passing triggers, loop and device status and configuration, and system
 * info. It also offers async queries for the system time and the loops, and a request for passings
 * missed since a given timestamp.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ObriNo.Core.Model;
using MylapsSDK.Objects;

namespace RaceManagement.Timing.Engine.Interface.MyLaps.X2
{
    public interface IX2Connection: IDisposable
    {
        IObservable<bool> ConnectionStateChanged { get; }
        IObservable<Passing> PassingReceived { get; }
        IObservable<IOEvent> AuxMessageReceived  { get; }
        IObservable<PassingTrigger> FirstContactReceived { get; }
        IObservable<LoopStatus> LoopStatusChanged { get; }
        IObservable<DeviceStatus> DecoderStatusChanged { get; }
        IObservable<IEnumerable<Loop>> LoopConfigurationChanged { get; }
        IObservable<IEnumerable<Device>> DeviceConfigurationChanged { get; }
        IObservable<SystemInfo> SystemInfoChanged { get; }
        IObservable<LoopTrigger> LoopTriggerMessageReceived { get; }

        /// <summary>
        /// A Task property; awaiting it yields a nullable DateTime, so callers must handle a
        /// missing time.
        /// </summary>
        Task<DateTime?> CurrentSystemTime { get; }

        Task<IEnumerable<X2Loop>> GetLoops();
        Task GetMissedPassings(RawTimeStamp timestamp);

        SystemTimeSyncStatus SystemTimeSyncStatus { get; }
    }

    
}
