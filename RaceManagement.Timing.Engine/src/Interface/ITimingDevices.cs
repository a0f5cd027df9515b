/*
 * Groups several timing devices behind one object. Passings and aux messages are tagged with the
 * ITimingDevice they came from, while errors, first contacts and start triggers come through
 * single streams. It answers device-wide questions such as split count, pit loop presence and
 * whether any device is connected, and it starts, stops or restarts the devices together.
 */
using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using RaceManagement.Core.Model;
using System;
using System.Threading.Tasks;

namespace RaceManagement.Timing.Engine.Interface
{
    public interface ITimingDevices: IDisposable
    {
        void Initialize();

        IObservable<(ITimingDevice device, PassingRecord passing)> PassingReceived { get; }
        IObservable<(ITimingDevice device, AuxMessage message)> AuxMessageReceived { get; }
        IObservable<ConnectionError> ConnectionError { get; }
        IObservable<FirstContact> FirstContactReceived { get; }
        IObservable<RawTimeStamp?> StartTrigger { get; }
        int NumberOfSplits { get; }
        bool HasPitLoop { get; }
        IObservable<DecoderInfo> DeviceStatusChanged { get; }
        bool HasConnectedDevice { get; }
        bool CanResyncPassings { get; }

        Task GetMissedPassings(int transponder, RawTimeStamp lastPassingRawTimestamp, int lastPassingPassingNumber, RawTimeStamp? toTimestamp, int? toPassingNumber);
        /// <summary>
        /// Returns the current timestamp together with the Loop it was read from.
        /// </summary>
        Task<(Loop loop, RawTimeStamp timeStamp)> GetCurrentTimestamp();

        void RestartDevices();
        void StartDevices();
        void StopDevices();
    }
}
