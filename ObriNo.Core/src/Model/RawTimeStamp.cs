using System;
using System.Globalization;

namespace ObriNo.Core.Model
{
    /// <summary>
    /// A point in time as a decoder gives it, held as whole milliseconds (since the Unix epoch,
    /// UTC, once a decoder clock is synced). It is written to the wire and the database as its
    /// LongValue.
    /// </summary>
    [Serializable]
    public struct RawTimeStamp : IComparable<RawTimeStamp>, IComparable, IEquatable<RawTimeStamp>
    {
        public static readonly RawTimeStamp Zero = new RawTimeStamp(0L);

        private static readonly DateTime EpochUtc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private readonly long _value;

        /// <summary>
        /// A timestamp of the given number of milliseconds.
        /// </summary>
        public RawTimeStamp(long milliseconds)
        {
            _value = milliseconds;
        }

        /// <summary>
        /// A timestamp of the given number of seconds, to the nearest millisecond.
        /// </summary>
        public RawTimeStamp(double seconds)
        {
            _value = (long)Math.Round(seconds * 1000.0, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// The same number of milliseconds as the time.
        /// </summary>
        public RawTimeStamp(TimeStamp time)
        {
            _value = time.LongValue;
        }

        /// <summary>
        /// Milliseconds.
        /// </summary>
        public long LongValue => _value;

        /// <summary>
        /// Seconds.
        /// </summary>
        public double DoubleValue => _value / 1000.0;

        /// <summary>
        /// Adds a number of raw units (milliseconds): Add(-100) is 100 ms earlier.
        /// </summary>
        public RawTimeStamp Add(long milliseconds) => new RawTimeStamp(_value + milliseconds);

        /// <summary>
        /// The time since the epoch (or the decoder's zero) as a span.
        /// </summary>
        public TimeSpan ToTimeSpan() => TimeSpan.FromMilliseconds(_value);

        /// <summary>
        /// Reads seconds with an optional fraction, in the invariant culture: "3723.045" is
        /// 3723045 ms.
        /// </summary>
        public static RawTimeStamp Parse(string seconds)
        {
            return new RawTimeStamp(decimal.ToInt64(decimal.Round(decimal.Parse(seconds, NumberStyles.Float, CultureInfo.InvariantCulture) * 1000m, MidpointRounding.AwayFromZero)));
        }

        /// <summary>
        /// The same number of milliseconds as a TimeStamp, cut to the precision.
        /// </summary>
        public TimeStamp ToTimeStamp(TimeStamp.Precision precision = TimeStamp.Precision.Thousandths)
        {
            return new TimeStamp(_value).Truncate(precision);
        }

        /// <summary>
        /// The local time of day of an epoch timestamp, with the decimals of the precision:
        /// 14:01:35.500.
        /// </summary>
        public string ToTimeOfDayString(TimeStamp.Precision precision = TimeStamp.Precision.Thousandths)
        {
            var format = "HH:mm:ss." + new string('f', precision >= TimeStamp.Precision.Tenths && precision <= TimeStamp.Precision.Thousandths ? (int)precision : 3);
            return EpochUtc.AddMilliseconds(_value).ToLocalTime().ToString(format, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// As a length of time: whole seconds with minutes shown, e.g. 1:05.
        /// </summary>
        public string ToShortTimeString() => new TimeStamp(_value).ToShortTimeString();

        public override string ToString() => _value.ToString(CultureInfo.InvariantCulture);

        public int CompareTo(RawTimeStamp other) => _value.CompareTo(other._value);

        public int CompareTo(object obj)
        {
            if (obj == null)
            {
                return 1;
            }
            if (!(obj is RawTimeStamp other))
            {
                throw new ArgumentException("Object must be of type RawTimeStamp.", nameof(obj));
            }
            return CompareTo(other);
        }

        public bool Equals(RawTimeStamp other) => _value == other._value;

        public override bool Equals(object obj) => obj is RawTimeStamp other && Equals(other);

        public override int GetHashCode() => _value.GetHashCode();

        public static RawTimeStamp operator +(RawTimeStamp a, RawTimeStamp b) => new RawTimeStamp(a._value + b._value);

        public static RawTimeStamp operator -(RawTimeStamp a, RawTimeStamp b) => new RawTimeStamp(a._value - b._value);

        /// <summary>
        /// Scales the value, to the nearest millisecond; seconds times 1000.0 gives milliseconds.
        /// </summary>
        public static RawTimeStamp operator *(RawTimeStamp a, double factor) => new RawTimeStamp((long)Math.Round(a._value * factor, MidpointRounding.AwayFromZero));

        /// <summary>
        /// Divides the value, to the nearest millisecond: half the distance between two stamps.
        /// </summary>
        public static RawTimeStamp operator /(RawTimeStamp a, double divisor) => new RawTimeStamp((long)Math.Round(a._value / divisor, MidpointRounding.AwayFromZero));

        public static bool operator ==(RawTimeStamp a, RawTimeStamp b) => a._value == b._value;

        public static bool operator !=(RawTimeStamp a, RawTimeStamp b) => a._value != b._value;

        public static bool operator <(RawTimeStamp a, RawTimeStamp b) => a._value < b._value;

        public static bool operator >(RawTimeStamp a, RawTimeStamp b) => a._value > b._value;

        public static bool operator <=(RawTimeStamp a, RawTimeStamp b) => a._value <= b._value;

        public static bool operator >=(RawTimeStamp a, RawTimeStamp b) => a._value >= b._value;
    }
}
