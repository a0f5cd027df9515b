/*
 * Immutable record of one transponder passing over a loop: passing and transponder numbers, a
 * structured timestamp, a raw numeric timestamp and a DateTime, detection quality as hits, signal
 * and noise, a low-battery flag, UTC and GPS-sync flags, a resend flag and the passing source.
 * Every property is getter-only and set once by the constructor.
 */
using System;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using RaceManagement.Core.Model;

namespace RaceManagement.Timing.Engine.Interface
{
    public struct PassingRecord
    {
        public PassingRecord(Loop loop, int passingNumber, int transponderNumber,
            RawTimeStamp timestamp, DateTime time, short hits, double signal, bool lowBattery, bool utc,
            bool gps, double rawTimestamp, bool isResend, PassingSource source, double noise)
        {
            Loop = loop;
            PassingNumber = passingNumber;
            TransponderNumber = transponderNumber;
            Timestamp = timestamp;
            Time = time;
            Hits = hits;
            Signal = signal;
            LowBattery = lowBattery;
            Utc = utc;
            // The constructor parameter named gps is exposed as GpsSyncOk, whereas AuxMessage
            // exposes the same argument as Gps.
            GpsSyncOk = gps;
            RawTimestamp = rawTimestamp;
            IsResend = isResend;
            Source = source;
            Noise = noise;
        }

        public Loop Loop { get; }
        public int PassingNumber { get; }
        public int TransponderNumber { get; }
        public RawTimeStamp Timestamp { get; }
        public DateTime Time { get; }
        public short Hits { get; }
        public double Signal { get; }
        public double Noise { get; }
        public bool LowBattery { get; }
        public bool Utc { get; }
        public bool GpsSyncOk { get; }
        public double RawTimestamp { get; }
        public bool IsResend { get; }
        public PassingSource Source { get; }
    }
}
