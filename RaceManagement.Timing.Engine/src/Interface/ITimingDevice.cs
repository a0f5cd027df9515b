/*
 * Common contract for a timing device: an async Connect reporting success, the lifecycle calls
 * Start, Stop and RestartDevice, and streams of connection status, errors and start triggers.
 * IDecoderProxy and IPhotocell extend it.
 */
using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using RaceManagement.Core.Model;
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Threading.Tasks;

namespace RaceManagement.Timing.Engine.Interface
{
    public interface ITimingDevice: IDisposable
    {
        Task<bool> Connect();
        void Disconnect();
        Loop Loop { get; }
        bool IsConnected { get; }
        string ConnectionDetails { get; }
        IDictionary<string, string> DeviceInfo { get; }
        IObservable<bool> ConnectionStatus { get; }
        bool CanResyncPassings { get; }
        void AcknowledgePassing();
        void Start();
        void Stop();
        void RestartDevice();

        IObservable<ConnectionError> ConnectionError { get; }
        /// <summary>
        /// Start trigger values are nullable, so a trigger may arrive without a timestamp.
        /// </summary>
        IObservable<RawTimeStamp?> StartTrigger { get; }
    }
}
