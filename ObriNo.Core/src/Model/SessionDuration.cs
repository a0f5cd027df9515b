/*
 * Represents how long a session runs: a lap count, a time, or a time followed by extra laps.
 * Values come from the public constructor, the With factories, the free-text TryParse, or the
 * stored form read by TryParseDbValue. FromText goes through a private constructor that also uses
 * TryParse; when parsing fails, that constructor keeps the text with IsValid false. EditValue and
 * ToString produce text that TryParse reads back, such as "15 Laps" or "2h15m + 3L", while
 * FormattedValue is a shorter display form. Equality and hashing use only the unit, time and lap
 * count.
 */
using System;
using System.Text;

namespace ObriNo.Core.Model
{
    [Serializable]
    public class SessionDuration
    {
        private readonly Unit _unit;
        private readonly TimeSpan _time;
        private readonly int _laps;

        /// <summary>
        /// Laps means a lap count alone, Time means a duration alone, and TimePlusLap means a
        /// duration followed by a lap count, written like "2h + 1L" in edit text.
        /// </summary>
        public enum Unit
        {
            Laps,
            Time,
            TimePlusLap
        };

        /// <summary>
        /// Stores the values as given without checking them, so a Laps value may still carry a time
        /// and IsValid is always true. RawValue gets the edit text, e.g. Unit.Time with 2h15m gives
        /// "2h15m".
        /// </summary>
        public SessionDuration(Unit unit, TimeSpan time, int laps)
        {
            _unit = unit;
            _time = time;
            _laps = laps;
            RawValue = FormatEditValue(unit, time, laps);
            IsValid = true;
        }

        /// <summary>
        /// On failure the value becomes zero laps with no time, IsValid is false, and RawValue
        /// holds the input text unchanged instead of edit text.
        /// </summary>
        private SessionDuration(string text)
        {
            SessionDuration sd;
            if (TryParse(text, out sd))
            {
                _unit = sd.Units;
                _time = sd.Time;
                _laps = sd.Laps;
                RawValue = FormatEditValue(sd.Units, sd.Time, sd.Laps);
                IsValid = true;
            }
            else
            {
                _unit = Unit.Laps;
                _time = TimeSpan.Zero;
                _laps = 0;
                IsValid = false;
                RawValue = text;
            }
        }

        public static string DurationHint => "Number of laps, e.g. 15l, or time, e.g. 6h, 2h15m or 30m";

        public Unit Units => _unit;

        public TimeSpan Time => _time;

        public int Laps => _laps;

        /// <summary>
        /// False for a zero time with zero or negative laps, which is also the state after a failed
        /// parse.
        /// </summary>
        public bool HasValue => _time != TimeSpan.Zero || _laps > 0;

        /// <summary>
        /// Falls back to the lap count read as minutes when there is no time, so 15 laps give 15
        /// minutes.
        /// </summary>
        public TimeSpan ToTimeSpan() => _time != TimeSpan.Zero ? _time : TimeSpan.FromMinutes(_laps);

        public TimeStamp ToTimeStamp() => new TimeStamp(ToTimeSpan());

        public string RawValue { get; private set; }

        public bool IsValid { get; set; }

        /// <summary>
        /// For Laps and Time it returns the stored time alone, so a Laps value with zero time gives
        /// zero. TimePlusLap adds one minute per lap, e.g. 2h plus 3 laps gives 2:03. The default
        /// branch is reached only by an enum value outside the three names.
        /// </summary>
        public TimeSpan TimeInMinutes()
        {
            switch (Units)
            {
                case Unit.Laps:
                case Unit.Time:
                    return _time;
                case Unit.TimePlusLap:
                    return _time.Add(TimeSpan.FromMinutes(_laps));
                default:
                    return TimeSpan.FromMinutes(_laps);
            }
        }

        public string EditValue => FormatEditValue(Units, Time, Laps);

        /// <summary>
        /// Laps become "1 Lap" or "N Laps". A time becomes hour, minute and second parts with zero
        /// parts dropped and days folded into hours, so 1 day 2 hours gives "26h", and TimePlusLap
        /// appends " + NL". A zero Time gives an empty string. The output parses back: for "15
        /// Laps", TryParse reads 15, skips the space and stops at 'L'.
        /// </summary>
        private static string FormatEditValue(Unit unit, TimeSpan time, int laps)
        {
            if (unit == Unit.Laps)
            {
                return $"{laps} Lap{(laps == 1 ? string.Empty : "s")}";
            }

            var sb = new StringBuilder();
            var totalHours = time.Hours + time.Days*24;

            if (totalHours > 0)
            {
                sb.AppendFormat("{0}h", totalHours);
            }
            if (time.Minutes > 0)
            {
                sb.AppendFormat("{0}m", time.Minutes);
            }
            if (time.Seconds > 0)
            {
                sb.AppendFormat("{0}s", time.Seconds);
            }

            if (unit == Unit.TimePlusLap)
            {
                sb.AppendFormat(" + {0}L", laps);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Display form without seconds and without the lap part of TimePlusLap, so 2h15m30s shows
        /// as "2h15m" and 45 seconds alone shows as an empty string.
        /// </summary>
        public string FormattedValue
        {
            get
            {
                if (Units == Unit.Laps)
                {
                    return $"{Laps} Lap{(Laps == 1 ? string.Empty : "s")}";
                }
                var totalHours = _time.Hours + _time.Days*24;

                if (totalHours > 0 && _time.Minutes > 0)
                {
                    return $"{totalHours}h{_time.Minutes}m";
                }

                if (totalHours > 0)
                {
                    return $"{totalHours}h";
                }

                if (_time.Minutes > 0)
                {
                    return $"{_time.Minutes}m";
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Scans one character at a time, building a number from digits and applying it at each
        /// unit letter. Any other character, such as a space, is skipped. mode is UNKNOWN before
        /// any unit, TIME after h, m or s, and TIMEPLUS after a '+' that follows a time. Null, an
        /// empty string, or digits with no unit letter all fail.
        /// </summary>
        public static bool TryParse(string value, out SessionDuration duration)
        {
            duration = default(SessionDuration);
            if (value == null)
            {
                return false;
            }

            var mode = "UNKNOWN";
            var cur = 0;
            var totalTime = TimeSpan.Zero;

            foreach (var c in value)
            {
                if (char.IsDigit(c))
                {
                    var numeric = char.GetNumericValue(c);
                    // Digits accumulate left to right, so "15" gives 1 and then 15.
                    cur = (cur*10) + (int) (numeric);
                    continue;
                }

                // An L ends parsing at once and ignores the rest of the text. After '+' it yields
                // TimePlusLap with the pending number, e.g. "2h+3L". Directly after a time without
                // '+', it fails. Otherwise it gives a pure lap count, e.g. "15l".
                if (c == 'l' || c == 'L')
                {
                    switch (mode)
                    {
                        case "TIMEPLUS":
                            duration = new SessionDuration(Unit.TimePlusLap, totalTime, cur);
                            return true;
                        case "TIME":
                            return false;
                    }
                    mode = "LAPS";
                    duration = new SessionDuration(Unit.Laps, TimeSpan.Zero, cur);
                    return true;
                }

                // Each time unit adds the pending number and resets it, so "2h15m" sums to 2:15. A
                // unit letter after '+' fails, because mode is then TIMEPLUS.
                if (c == 'h' || c == 'H')
                {
                    if (mode != "UNKNOWN" && mode != "TIME")
                    {
                        return false;
                    }
                    totalTime = totalTime.Add(TimeSpan.FromHours(cur));
                    cur = 0;
                    mode = "TIME";
                    continue;
                }

                if (c == 'm' || c == 'M')
                {
                    if (mode != "UNKNOWN" && mode != "TIME")
                    {
                        return false;
                    }
                    totalTime = totalTime.Add(TimeSpan.FromMinutes(cur));
                    cur = 0;
                    mode = "TIME";
                    continue;
                }

                if (c == 's' || c == 'S')
                {
                    if (mode != "UNKNOWN" && mode != "TIME")
                    {
                        return false;
                    }
                    totalTime = totalTime.Add(TimeSpan.FromSeconds(cur));
                    cur = 0;
                    mode = "TIME";
                    continue;
                }

                // '+' is accepted only right after a time and drops any pending digits, so
                // "2h5+1L" loses the 5.
                if (c == '+')
                {
                    if (mode != "TIME")
                    {
                        return false;
                    }
                    cur = 0;
                    mode = "TIMEPLUS";
                    continue;
                }
            }

            // Trailing digits with no unit count as minutes if the time so far has no minutes, and
            // as seconds otherwise. So "2h15" gives 2:15:00 and "1h30m20" gives 1:30:20. A zero
            // total, e.g. "0h", fails.
            if (mode == "TIME" && totalTime > TimeSpan.Zero)
            {
                if (cur > 0)
                {
                    totalTime = totalTime.Add(totalTime.Minutes > 0 ? TimeSpan.FromSeconds(cur) : TimeSpan.FromMinutes(cur));
                }
                duration = new SessionDuration(Unit.Time, totalTime, 0);
                return true;
            }

            // Reached when '+' had no closing L. The lap count is at least 1, so "2h+" gives 2h
            // plus 1 lap and "2h+3" gives 3 laps.
            if (mode == "TIMEPLUS" && totalTime > TimeSpan.Zero)
            {
                duration = new SessionDuration(Unit.TimePlusLap, totalTime, Math.Max(cur, 1));
                return true;
            }

            duration = null;
            return false;
        }

        /// <summary>
        /// Reads the stored form "Unit:number", e.g. "Time:90" for 90 minutes or "Laps:15". A
        /// TimePlusLap read this way always gets one lap. Failing that, it accepts "h-m-s:laps",
        /// e.g. "1-30-0:2" for 1h30m plus 2 laps. val must not be null, because Split is called on
        /// it directly.
        /// </summary>
        public static bool TryParseDbValue(string val, out SessionDuration duration)
        {
            var dbVal = val.Split(':');
            if (dbVal.Length == 2)
            {
                Unit unit;
                int time;
                // Enum.TryParse also accepts the enum's numeric value, so "1:90" reads as Time. A
                // number outside the three names, such as "5:90", reaches the default branch and
                // fails.
                if (Enum.TryParse(dbVal[0], out unit))
                {
                    // A recognised unit followed by a non-numeric value fails here without trying
                    // the h-m-s form.
                    if (!int.TryParse(dbVal[1], out time))
                    {
                        duration = null;
                        return false;
                    }

                    switch (unit)
                    {
                        case Unit.Laps:
                            duration = new SessionDuration(unit, TimeSpan.Zero, time);
                            return true;
                        case Unit.Time:
                            duration = new SessionDuration(unit, TimeSpan.FromMinutes(time), 0);
                            return true;
                        case Unit.TimePlusLap:
                            duration = new SessionDuration(unit, TimeSpan.FromMinutes(time), 1);
                            return true;
                        default:
                            duration = null;
                            return false;
                    }
                }
                var lapInfo = dbVal[0].Split('-');
                int remember;
                if (lapInfo.Length == 3 && int.TryParse(dbVal[1], out remember))

                {
                    // Unparsable parts count as zero, so "-30-:0" gives 30 minutes.
                    var hours = int.TryParse(lapInfo[0], out var parsedHours) ? parsedHours : 0;
                    var minutes = int.TryParse(lapInfo[1], out var parsedMinutes) ? parsedMinutes : 0;
                    var secs = int.TryParse(lapInfo[2], out var parsedSecs) ? parsedSecs : 0;
                    var timeSpan = new TimeSpan(hours, minutes, secs);
                    // Zero time means Laps, zero laps means Time, and both non-zero mean
                    // TimePlusLap.
                    unit = timeSpan == TimeSpan.Zero ? Unit.Laps : remember == 0 ? Unit.Time : Unit.TimePlusLap;
                    duration = new SessionDuration(unit, timeSpan, remember);
                    return true;
                }
            }
            duration = null;
            return false;
        }

        /// <summary>
        /// Compares unit, time and laps only, ignoring RawValue and IsValid. Null or another type
        /// gives false.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is SessionDuration))
            {
                return false;
            }
            var s = (SessionDuration) obj;
            return Units == s.Units && Time == s.Time && Laps == s.Laps;
        }

        /// <summary>
        /// Combines the same three fields that Equals compares, so equal values get equal hashes.
        /// </summary>
        public override int GetHashCode() => (33*Units.GetHashCode()) ^ (33*Time.GetHashCode()) ^ Laps.GetHashCode();

        public override string ToString() => EditValue;

        /// <summary>
        /// Never returns null; check IsValid to learn whether the text parsed.
        /// </summary>
        public static SessionDuration FromText(string text) => new SessionDuration(text);

        public static SessionDuration WithLaps(int value) => new SessionDuration(Unit.Laps, TimeSpan.Zero, value);

        public static SessionDuration WithTime(TimeSpan time) => new SessionDuration(Unit.Time, time, 0);

        /// <summary>
        /// The lap count is not adjusted, so zero stays zero, unlike TryParse, which raises a
        /// missing count to 1.
        /// </summary>
        public static SessionDuration WithTimePlusLap(TimeSpan time, int laps) => new SessionDuration(Unit.TimePlusLap, time, laps);
    }
}
