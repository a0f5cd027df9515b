using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ObriNo.Core.Model
{
    /// <summary>
    /// A length of time (lap time, race time, gap), held as whole milliseconds. It is written to
    /// the wire and the database as its LongValue, so 1:05.250 is 65250.
    /// </summary>
    [Serializable]
    public struct TimeStamp : IComparable<TimeStamp>, IComparable, IEquatable<TimeStamp>
    {
        /// <summary>
        /// How many decimal places of a second are shown; each value equals its number of digits.
        /// </summary>
        public enum Precision
        {
            Tenths = 1,
            Hundredths = 2,
            Thousandths = 3
        }

        public static readonly TimeStamp Zero = new TimeStamp(0L);

        private readonly long _value;

        /// <summary>
        /// A time of the given number of milliseconds.
        /// </summary>
        public TimeStamp(long milliseconds)
        {
            _value = milliseconds;
        }

        /// <summary>
        /// A time of the given number of seconds, to the nearest millisecond: 47.351 is 47351 ms.
        /// </summary>
        public TimeStamp(double seconds)
        {
            _value = (long)Math.Round(seconds * 1000.0, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// The span in whole milliseconds; parts of a millisecond are dropped.
        /// </summary>
        public TimeStamp(TimeSpan time)
        {
            _value = time.Ticks / TimeSpan.TicksPerMillisecond;
        }

        /// <summary>
        /// Milliseconds.
        /// </summary>
        public long LongValue => _value;

        /// <summary>
        /// Seconds.
        /// </summary>
        public double DoubleValue => _value / 1000.0;

        public double TotalSeconds => DoubleValue;

        public double TotalMilliseconds => _value;

        public double TotalHours => _value / 3600000.0;

        public static TimeStamp FromSeconds(double seconds) => new TimeStamp(seconds);

        public static TimeStamp FromMinutes(double minutes) => new TimeStamp(minutes * 60.0);

        public static TimeStamp Min(TimeStamp a, TimeStamp b) => a._value <= b._value ? a : b;

        /// <summary>
        /// The middle time of the values, cut to the precision; with an even count the mean of the
        /// two middle ones. Zero when there are none.
        /// </summary>
        public static TimeStamp Median(IEnumerable<TimeStamp> values, Precision precision)
        {
            var sorted = values.Select(v => v._value).OrderBy(v => v).ToList();
            if (sorted.Count == 0)
            {
                return Zero;
            }
            var middle = sorted.Count / 2;
            var median = sorted.Count % 2 == 1 ? sorted[middle] : (sorted[middle - 1] + sorted[middle]) / 2;
            return new TimeStamp(median).Truncate(precision);
        }

        public TimeStamp Add(TimeStamp other) => new TimeStamp(_value + other._value);

        /// <summary>
        /// Adds a number of milliseconds: Add(10000L) is ten seconds later.
        /// </summary>
        public TimeStamp Add(long milliseconds) => new TimeStamp(_value + milliseconds);

        /// <summary>
        /// Adds a number of seconds: Add(10d) is ten seconds later.
        /// </summary>
        public TimeStamp Add(double seconds) => this + new TimeStamp(seconds);

        public TimeStamp Add(TimeSpan time) => this + new TimeStamp(time);

        public TimeStamp Subtract(TimeStamp other) => new TimeStamp(_value - other._value);

        public TimeStamp Subtract(TimeSpan time) => this - new TimeStamp(time);

        /// <summary>
        /// Whether the time lies in the range, both ends included.
        /// </summary>
        public bool Between(TimeStamp from, TimeStamp to) => _value >= from._value && _value <= to._value;

        public TimeSpan ToTimeSpan() => TimeSpan.FromMilliseconds(_value);

        /// <summary>
        /// The time with the digits beyond the precision dropped (towards zero): 47.359 to
        /// hundredths is 47.35.
        /// </summary>
        internal TimeStamp Truncate(Precision precision)
        {
            var unit = UnitOf(precision);
            return new TimeStamp(_value / unit * unit);
        }

        /// <summary>
        /// The time to thousandths, e.g. 47.351, 1:05.250 or 1:02:03.456.
        /// </summary>
        public override string ToString() => ToString(Precision.Thousandths);

        /// <summary>
        /// The time with as many decimals as the precision, cut (not rounded): seconds alone under
        /// a minute (47.35), minutes and seconds under an hour (1:05.25), then hours (1:02:03.45).
        /// A negative time gets a leading "-".
        /// </summary>
        public string ToString(Precision precision)
        {
            var digits = DigitsOf(precision);
            var ms = Math.Abs(_value);
            var fraction = (ms % 1000 / UnitOf(precision)).ToString(CultureInfo.InvariantCulture).PadLeft(digits, '0');
            return Sign + FormatWholeSeconds(ms / 1000, false) + "." + fraction;
        }

        /// <summary>
        /// Whole seconds with minutes always shown: 0:47, 5:30 or 1:02:03.
        /// </summary>
        public string ToShortTimeString() => Sign + FormatWholeSeconds(Math.Abs(_value) / 1000, true);

        /// <summary>
        /// Whole seconds with minutes always shown: 0:47, 5:30 or 1:02:03.
        /// </summary>
        public string ToShortString() => ToShortTimeString();

        /// <summary>
        /// As ToShortTimeString with the decimals of the precision: 0:47.351 or 12:34.56.
        /// </summary>
        public string ToShortTimeStringWithMs(Precision precision)
        {
            var ms = Math.Abs(_value);
            var fraction = (ms % 1000 / UnitOf(precision)).ToString(CultureInfo.InvariantCulture).PadLeft(DigitsOf(precision), '0');
            return Sign + FormatWholeSeconds(ms / 1000, true) + "." + fraction;
        }

        /// <summary>
        /// For a stamp that counts from the Unix epoch (UTC), the local time of day with the
        /// decimals of the precision: 14:01:35.500.
        /// </summary>
        public string ToTimeOfDayString(Precision precision = Precision.Thousandths) => new RawTimeStamp(_value).ToTimeOfDayString(precision);

        /// <summary>
        /// Seconds with three decimals and no separators for export files: 65.250.
        /// </summary>
        public string ToExportString() => DoubleValue.ToString("0.000", CultureInfo.InvariantCulture);

        private string Sign => _value < 0 ? "-" : string.Empty;

        private static string FormatWholeSeconds(long totalSeconds, bool alwaysMinutes)
        {
            var hours = totalSeconds / 3600;
            var minutes = totalSeconds / 60 % 60;
            var seconds = totalSeconds % 60;
            if (hours > 0)
            {
                return string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}:{2:00}", hours, minutes, seconds);
            }
            if (minutes > 0 || alwaysMinutes)
            {
                return string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}", minutes, seconds);
            }
            return seconds.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// An undefined precision (for example 0 from an unset column) counts as thousandths.
        /// </summary>
        private static int DigitsOf(Precision precision) =>
            precision >= Precision.Tenths && precision <= Precision.Thousandths ? (int)precision : (int)Precision.Thousandths;

        private static long UnitOf(Precision precision)
        {
            switch (DigitsOf(precision))
            {
                case 1:
                    return 100;
                case 2:
                    return 10;
                default:
                    return 1;
            }
        }

        public int CompareTo(TimeStamp other) => _value.CompareTo(other._value);

        public int CompareTo(object obj)
        {
            if (obj == null)
            {
                return 1;
            }
            if (!(obj is TimeStamp other))
            {
                throw new ArgumentException("Object must be of type TimeStamp.", nameof(obj));
            }
            return CompareTo(other);
        }

        public bool Equals(TimeStamp other) => _value == other._value;

        public override bool Equals(object obj) => obj is TimeStamp other && Equals(other);

        public override int GetHashCode() => _value.GetHashCode();

        public static TimeStamp operator +(TimeStamp a, TimeStamp b) => new TimeStamp(a._value + b._value);

        public static TimeStamp operator -(TimeStamp a, TimeStamp b) => new TimeStamp(a._value - b._value);

        public static TimeStamp operator -(TimeStamp a) => new TimeStamp(-a._value);

        /// <summary>
        /// Scales the time, to the nearest millisecond.
        /// </summary>
        public static TimeStamp operator *(TimeStamp a, double factor) => new TimeStamp((long)Math.Round(a._value * factor, MidpointRounding.AwayFromZero));

        /// <summary>
        /// Divides the time, to the nearest millisecond: 1:30.001 / 2 is 45.001 (45.0005 rounded up).
        /// </summary>
        public static TimeStamp operator /(TimeStamp a, double divisor) => new TimeStamp((long)Math.Round(a._value / divisor, MidpointRounding.AwayFromZero));

        public static bool operator ==(TimeStamp a, TimeStamp b) => a._value == b._value;

        public static bool operator !=(TimeStamp a, TimeStamp b) => a._value != b._value;

        public static bool operator <(TimeStamp a, TimeStamp b) => a._value < b._value;

        public static bool operator >(TimeStamp a, TimeStamp b) => a._value > b._value;

        public static bool operator <=(TimeStamp a, TimeStamp b) => a._value <= b._value;

        public static bool operator >=(TimeStamp a, TimeStamp b) => a._value >= b._value;
    }
}
