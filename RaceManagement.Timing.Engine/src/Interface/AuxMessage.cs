/*
 * Immutable value for one auxiliary-input event from a loop: the channel and flags, passing
 * number, a structured and a raw numeric timestamp with a DateTime, UTC and GPS flags, a resend
 * flag and an info value. The constructor sets every property once, while default(AuxMessage)
 * skips it and leaves each property at its type's default.
 */
using System;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using RaceManagement.Core.Model;

namespace RaceManagement.Timing.Engine.Interface
{
    public struct AuxMessage
    {
        public AuxMessage(Loop loop, int passingNumber, AuxChannel channel, RawTimeStamp timestamp,
            DateTime time, bool utc, bool gps, double rawTimestamp, bool isResend, AuxInputFlag flags, int info)
        {
            Loop = loop;
            PassingNumber = passingNumber;
            Channel = channel;
            Timestamp = timestamp;
            Time = time;
            Utc = utc;
            Gps = gps;
            RawTimestamp = rawTimestamp;
            IsResend = isResend;
            Flags = flags;
            Info = info;
        }

        public Loop Loop { get; }
        public int PassingNumber { get; }
        public AuxChannel Channel { get; }
        public AuxInputFlag Flags { get; }
        public RawTimeStamp Timestamp { get; }
        public DateTime Time { get; }
        public bool Utc { get; }
        public bool Gps { get; }
        public double RawTimestamp { get; }
        public bool IsResend { get; }
        public int Info { get; }
    }
}
