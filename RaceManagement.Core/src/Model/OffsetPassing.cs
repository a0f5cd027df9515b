/*
 * Wraps a passing, or a bare time with no passing, so lap code can read times, loop and signal
 * data the same way for both. Reads of passing fields fall back to neutral values when there is
 * none.
 */
using System;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;

namespace RaceManagement.Core.Model
{
    /// <summary>
    /// A passing seen from a lap: its times, and the passing itself when there is one.
    /// </summary>
    public class OffsetPassing
    {
        /// <summary>
        /// The passing's primary timestamp and time are read once, here, not on each access.
        /// </summary>
        public OffsetPassing(Passing passing)
        {
            Passing = passing;
            PrimaryRawTimestamp = passing.PrimaryRawTimestamp;
            Time = passing.Time;
        }

        /// <summary>
        /// With no passing, Id is 0, Status is valid, Loop is null and Hits and Signal are 0.
        /// </summary>
        public OffsetPassing((RawTimeStamp, TimingSource) primaryRawTimestamp, DateTime? time)
        {
            PrimaryRawTimestamp = primaryRawTimestamp;
            Time = time;
        }

        public Passing Passing { get; }

        public long Id => Passing?.Id ?? 0;

        public PassingStatus Status => Passing?.Status ?? PassingStatus.Valid;

        public Loop Loop => Passing?.Loop;

        public short Hits => Passing?.Hits ?? 0;

        public double Signal => Passing?.Signal ?? 0;

        public (RawTimeStamp, TimingSource) PrimaryRawTimestamp { get; }

        /// <summary>
        /// Converted on every read.
        /// </summary>
        public (TimeStamp, TimingSource) PrimaryTimestamp => (PrimaryRawTimestamp.Item1.ToTimeStamp(), PrimaryRawTimestamp.Item2);

        public DateTime? Time { get; }
    }
}
