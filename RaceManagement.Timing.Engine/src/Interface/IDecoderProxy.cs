/*
 * Extends a timing device with decoder-specific streams for passings, status, first contacts and
 * auxiliary messages. It also exposes the decoder version, an async read of the decoder's current
 * timestamp and a request to fetch missed passings.
 */
using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using log4net;
using System;
using System.Threading.Tasks;

namespace RaceManagement.Timing.Engine.Interface
{
    public interface IDecoderProxy: ITimingDevice, IDisposable
    {
        Task<RawTimeStamp> GetCurrentTimestamp();

        IObservable<PassingRecord> PassingReceived { get; }
        IObservable<TimingDeviceStatus> StatusChanged { get; }
        DecoderVersion Version { get; }

        /// <summary>
        /// The start of the range is required, while both end values are nullable.
        /// </summary>
        Task GetMissedPassings(int txNumber, RawTimeStamp fromTimestamp, int fromPassingNumber, RawTimeStamp? toTimestamp, int? toPassingNumber);
        IObservable<FirstContact> FirstContactReceived { get; }
        IObservable<AuxMessage> AuxMessageReceived { get; }
    }
}
