using System;
using System.Globalization;
using ObriNo.Core.UI.Infrastructure;

namespace ObriNo.UI.CommonViewModels
{
    /// <summary>
    /// A time of day edited as text: Value is the text and Time what it reads as, or null when the
    /// text is not a time.
    /// </summary>
    public class TimeViewModel : NotifyObject
    {
        private static readonly string[] Formats = { @"h\:mm", @"hh\:mm", @"h\:mm\:ss", @"hh\:mm\:ss" };
        private TimeSpan? _time;
        private string _value;

        public TimeSpan? Time
        {
            get => _time;
            set
            {
                Set(ref _time, value);
                Set(ref _value, value?.ToString(value.Value.Seconds == 0 ? @"hh\:mm" : @"hh\:mm\:ss"), nameof(Value));
                NotifyOfPropertyChange(nameof(IsValid));
            }
        }

        public string Value
        {
            get => _value;
            set
            {
                Set(ref _value, value);
                Set(ref _time, TimeSpan.TryParseExact(value?.Trim(), Formats, CultureInfo.InvariantCulture, out var time) && time < TimeSpan.FromDays(1)
                    ? time
                    : (TimeSpan?)null, nameof(Time));
                NotifyOfPropertyChange(nameof(IsValid));
            }
        }

        public bool IsValid => Time.HasValue;
    }
}
