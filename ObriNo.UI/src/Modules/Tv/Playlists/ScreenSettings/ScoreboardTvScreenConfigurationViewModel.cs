/*
 * Edits a TV screen's timing, size, position range, header and font-size settings and converts
 * them to and from an argument string. Most values map one-to-one to a short key, such as lh for
 * LineHeight and fs for ItemFontSize. The position range is packed into one "from-to" value under
 * p, and a hidden header is written as hdr=off. Initialize parses synchronously and returns a
 * completed task.
 */
using System.Threading.Tasks;
using ObriNo.Core.UI.Infrastructure;

namespace ObriNo.UI.Modules.Tv.Playlists.ScreenSettings
{
    public class ScoreboardTvScreenConfigurationViewModel : NotifyObject, ITvScreenConfigurationViewModel
    {
        private int? _delay;
        private int? _max;
        private int? _hold;
        private int? _screenWidth;
        private int? _screenHeight;
        private int? _fromPosition;
        private int? _toPosition;
        private bool _hideHeader;
        private int? _lineHeight;
        private int? _itemFontSize;
        private int? _headerFontSize;

        public int? Max
        {
            get => _max;
            set => Set(ref _max, value);
        }

        public int? Hold
        {
            get => _hold;
            set => Set(ref _hold, value);
        }

        public int? Delay
        {
            get => _delay;
            set => Set(ref _delay, value);
        }

        public int? ScreenWidth
        {
            get => _screenWidth;
            set => Set(ref _screenWidth, value);
        }

        public int? ScreenHeight
        {
            get => _screenHeight;
            set => Set(ref _screenHeight, value);
        }

        public int? FromPosition
        {
            get => _fromPosition;
            set => Set(ref _fromPosition, value);
        }

        public int? ToPosition
        {
            get => _toPosition;
            set => Set(ref _toPosition, value);
        }

        public bool HideHeader
        {
            get => _hideHeader;
            set => Set(ref _hideHeader, value);
        }

        public int? LineHeight
        {
            get => _lineHeight;
            set => Set(ref _lineHeight, value);
        }

        public int? ItemFontSize
        {
            get => _itemFontSize;
            set => Set(ref _itemFontSize, value);
        }

        public int? HeaderFontSize
        {
            get => _headerFontSize;
            set => Set(ref _headerFontSize, value);
        }

        public string BuildArgs()
        {
            // With both bounds unset, p gets null; otherwise a missing bound is filled in, From
            // with 1 and To with 9999. For example From 3 and To unset gives "3-9999", which reads
            // back as From 3 and To 9999 rather than null.
            var posStr = (!FromPosition.HasValue && !ToPosition.HasValue)
                ? null
                : $"{FromPosition.GetValueOrDefault(1)}-{ToPosition.GetValueOrDefault(9999)}";

            // hdr is written as "off" when the header is hidden and as null when it is shown.
            var builder = new ScreenArgsBuilder()
                .With("max", Max)
                .With("hold", Hold)
                .With("delay", Delay)
                .With("w", ScreenWidth)
                .With("h", ScreenHeight)
                .With("p", posStr)
                .With("hdr", HideHeader ? "off" : null)
                .With("lh", LineHeight)
                .With("fs", ItemFontSize)
                .With("hfs", HeaderFontSize);

            return builder.Build();
        }

        public Task Initialize(string args)
        {
            var parser = new ScreenArgsParser(args);

            Max = parser.NullableIntVal("max");
            Hold = parser.NullableIntVal("hold");
            Delay = parser.NullableIntVal("delay");
            ScreenWidth = parser.NullableIntVal("w");
            ScreenHeight = parser.NullableIntVal("h");
            (FromPosition, ToPosition) = ParsePosRange(parser.StringVal("p"));
            // Only the exact, case-sensitive value off hides the header; any other value or a
            // missing key shows it.
            HideHeader = parser.StringVal("hdr") == "off";
            LineHeight = parser.NullableIntVal("lh");
            ItemFontSize = parser.NullableIntVal("fs");
            HeaderFontSize = parser.NullableIntVal("hfs");

            return Task.FromResult(true);
        }

        /// <summary>
        /// The value must contain exactly one '-'. So "5-" gives (5, null) and "-5" gives (null,
        /// 5), while a negative bound such as "-1-5" splits into three parts and yields (null,
        /// null).
        /// </summary>
        private static (int? from, int? to) ParsePosRange(string val)
        {
            if (string.IsNullOrWhiteSpace(val))
                return (null, null);

            var parts = val.Split('-');
            if (parts.Length != 2)
                return (null, null);

            return (ParseNullableInt(parts[0]), ParseNullableInt(parts[1]));
        }

        /// <summary>
        /// A part that is empty or not a whole number becomes null instead of throwing.
        /// </summary>
        private static int? ParseNullableInt(string val)
        {
            return int.TryParse(val, out int result)
                ? result
                : (int?)null;
        }
    }
}
