/*
 * Holds the bindable settings for one kind of TV screen and converts them to and from a key/value
 * argument string. The settings cover size, double width and split percentage, race-time display
 * and placement, font, last-lap style, text colour and a full-width option. Initialize must run
 * first. It fetches the service's display settings for a default text colour, parses the incoming
 * string with ScreenArgsParser, fills the font list from installed system fonts and picks each
 * selection item, falling back to a default when a key is missing or unmatched. BuildArgs writes
 * the current values back through ScreenArgsBuilder under the same keys. The option lists are
 * built once in the constructor, and each Id equals its enum value, so the numbers round-trip.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ObriNo.Core.Extensions;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.CommonViewModels;
using ObriNoService.Client;

namespace ObriNo.UI.Modules.Tv.Playlists.ScreenSettings
{
    public class EflagTvScreenConfigurationViewModel : NotifyObject, ITvScreenConfigurationViewModel
    {
        private int? _screenWidth;
        private int? _screenHeight;
        private bool _doubleWidth;
        private bool _showRaceTime;
        private int? _timeFontSize;
        private bool _timeFontBold;
        private int _screenSplitPercentage;
        private SelectionItem<TextVLocation> _timeVLocation;
        private SelectionItem<TextHLocation> _timeHLocation;
        private SelectionItem<LastLapStyle> _selectedLastLapStyle;
        private string _textColourOverride;
        private List<string> _fonts;
        private string _selectedFont;
        private bool _fullWidthWhenNoDriverMessage;
        /// <summary>
        /// Used only by Initialize, to fetch the preset text colour.
        /// </summary>
        private readonly ITimingServiceClient _timingServiceClient;

        /// <summary>
        /// NotSet is the first item and the default; BuildArgs leaves the timeVLocation key out
        /// entirely when it is selected.
        /// </summary>
        public enum TextVLocation
        {
            NotSet,
            Top,
            Center,
            Bottom
        };

        public enum TextHLocation
        {
            Right,
            Left
        }

        /// <summary>
        /// The Description attributes supply the display names for LastLapStyles, while the numeric
        /// value (Black 0, White 1) is what the fls key carries.
        /// </summary>
        public enum LastLapStyle
        {
            [System.ComponentModel.Description("White text on black")]
            Black,
            [System.ComponentModel.Description("Black text on white")]
            White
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

        public bool DoubleWidth
        {
            get => _doubleWidth;
            // ShowScreenSplitPanel is computed from DoubleWidth and has no setter of its own, so
            // its change is raised by name here.
            set
            {
                Set(ref _doubleWidth, value);
                NotifyOfPropertyChange("ShowScreenSplitPanel");
            }
        }

        public bool ShowRaceTime
        {
            get => _showRaceTime;
            set => Set(ref _showRaceTime, value);
        }

        public int? TimeFontSize
        {
            get => _timeFontSize;
            set => Set(ref _timeFontSize, value);
        }

        public bool TimeFontBold
        {
            get => _timeFontBold;
            set => Set(ref _timeFontBold, value);
        }

        public int ScreenSplitPercentage
        {
            get => _screenSplitPercentage;
            set => Set(ref _screenSplitPercentage, value);
        }

        public bool ShowScreenSplitPanel => DoubleWidth;

        public List<SelectionItem<TextVLocation>> TimeVLocations { get; }
        public SelectionItem<TextVLocation> SelectedTimeVLocation
        {
            get => _timeVLocation;
            set => Set(ref _timeVLocation, value);
        }

        public List<SelectionItem<TextHLocation>> TimeHLocations { get; }
        public SelectionItem<TextHLocation> SelectedTimeHLocation
        {
            get => _timeHLocation;
            set => Set(ref _timeHLocation, value);
        }

        public List<SelectionItem<LastLapStyle>> LastLapStyles { get; }
        public SelectionItem<LastLapStyle> SelectedLastLapStyle
        {
            get => _selectedLastLapStyle;
            set => Set(ref _selectedLastLapStyle, value);
        }

        public string TextColourOverride
        {
            get => _textColourOverride;
            // Every assignment, including the preset colour chosen in Initialize, passes through
            // CleanColour before it is stored.
            set => Set(ref _textColourOverride, CleanColour(value));
        }

        public List<string> Fonts
        {
            get => _fonts;
            set => Set(ref _fonts, value);
        }

        public string SelectedFont
        {
            get => _selectedFont;
            set => Set(ref _selectedFont, value);
        }

        public bool FullWidthWhenNoDriverMessage
        {
            get => _fullWidthWhenNoDriverMessage;
            set => Set(ref _fullWidthWhenNoDriverMessage, value);
        }

        public EflagTvScreenConfigurationViewModel(ITimingServiceClient timingServiceClient)
        {
            _timingServiceClient = timingServiceClient;

            // Each option's Id is its enum value, so Center becomes Id 2; BuildArgs writes that
            // number and Initialize casts it back to the enum.
            TimeVLocations = new[]
            {
                TextVLocation.NotSet,
                TextVLocation.Top,
                TextVLocation.Center,
                TextVLocation.Bottom
            }.Select(i => new SelectionItem<TextVLocation>
            {
                Id = (int) i,
                Item = i,
                Name = i.ToString()
            }).ToList();

            TimeHLocations = new[]
            {
                TextHLocation.Right,
                TextHLocation.Left
            }.Select(i => new SelectionItem<TextHLocation>
            {
                Id = (int) i,
                Item = i,
                Name = i.ToString()
            }).ToList();

            // Names come from Description() rather than ToString(), so the list shows the
            // attribute texts declared on LastLapStyle.
            LastLapStyles = new[]
            {
                LastLapStyle.Black,
                LastLapStyle.White
            }.Select(i => new SelectionItem<LastLapStyle>
            {
                Id = (int) i,
                Item = i,
                Name = i.Description()
            }).ToList();
        }

        /// <summary>
        /// Expects Initialize to have run, because the three selection properties start null and
        /// are dereferenced here. Flags are written as "true" or an empty string, except
        /// fullWidthOption, which is always "true" or "false" and is true only when DoubleWidth is
        /// also set.
        /// </summary>
        public string BuildArgs()
        {
            var builder = new ScreenArgsBuilder()
                .With("w", ScreenWidth)
                .With("h", ScreenHeight)
                .With("dblWidth", DoubleWidth ? "true" : "")
                .With("showTime", ShowRaceTime ? "true" : "")
                .With("font", _selectedFont)
                .With("screenSplitPercentage", _screenSplitPercentage)
                .With("fls", SelectedLastLapStyle.Id.ToString())
                .With("fullWidthOption", DoubleWidth && FullWidthWhenNoDriverMessage ? "true" : "false")
                ;

            // timeFontSize is left out when unset, so Initialize reads it back as null.
            if (TimeFontSize.HasValue)
                builder.With("timeFontSize", TimeFontSize.ToString());

            builder.With("timeFontBold", TimeFontBold ? "true" : "");

            // NotSet is expressed by omitting the key; Initialize then falls back to NotSet again.
            if (SelectedTimeVLocation.Item != TextVLocation.NotSet)
                builder.With("timeVLocation", SelectedTimeVLocation.Id.ToString());

            builder.With("timeHLocation", SelectedTimeHLocation.Id.ToString());

            // Only a non-blank colour is written; a blank one lets Initialize substitute the
            // preset colour on the next load.
            if (!string.IsNullOrWhiteSpace(TextColourOverride))
                builder.With("txtCol", TextColourOverride);

            return builder.Build();
        }

        /// <summary>
        /// Order matters here. The preset colour is fetched before parsing so it can fill a missing
        /// txtCol, and DoubleWidth is assigned before FullWidthWhenNoDriverMessage because that
        /// last step reads it.
        /// </summary>
        public async Task Initialize(string args)
        {
            var presetResponse = await _timingServiceClient.GetDisplaySettings();
            // A missing response or any missing level inside it falls back to white, #FFFFFF.
            var presetTextColour = presetResponse?.DisplaySettings?.EflagDisplay?.InfoTextColour ?? "#FFFFFF";

            var parser = new ScreenArgsParser(args);

            ScreenWidth = parser.NullableIntVal("w");
            ScreenHeight = parser.NullableIntVal("h");
            DoubleWidth = parser.BoolVal("dblWidth", false);
            ShowRaceTime = parser.BoolVal("showTime", false);
            TimeFontSize = parser.NullableIntVal("timeFontSize");
            TimeFontBold = parser.BoolVal("timeFontBold", false);
            // A missing key gives an even split of 50.
            ScreenSplitPercentage = parser.NullableIntVal("screenSplitPercentage") ?? 50;

            // The requested font is held until the installed font list is known; it defaults to
            // arial.
            var font = parser.StringVal("font") ?? "arial";

            // The timeLocation key's value serves as the default when timeVLocation is absent, and
            // NotSet when neither is present. An out-of-range number such as 7 casts to an
            // undefined enum value, matches no item, and the first item, NotSet, is used.
            var selectedTimeVLocation = (TextVLocation) parser.IntVal("timeVLocation", parser.IntVal("timeLocation", (int) TextVLocation.NotSet));
            SelectedTimeVLocation = TimeVLocations.FirstOrDefault(i => i.Item == selectedTimeVLocation) ??
                                    TimeVLocations[0];

            // Defaults to Right, and an unmatched number also falls back to the first item, Right.
            var selectedTimeHLocation = (TextHLocation) parser.IntVal("timeHLocation", (int) TextHLocation.Right);
            SelectedTimeHLocation = TimeHLocations.FirstOrDefault(i => i.Item == selectedTimeHLocation) ??
                                    TimeHLocations[0];

            Fonts = GetFonts();
            // Matched ignoring case, so a stored "arial" selects "Arial"; a font not installed on
            // this machine falls back to the first name in sorted order.
            SelectedFont = Fonts.FirstOrDefault(f => string.Equals(f, font, System.StringComparison.OrdinalIgnoreCase))
                              ?? Fonts.First();

            // Defaults to Black, and an unmatched number falls back to the first item, Black.
            var selLastLapStyle = (LastLapStyle) parser.IntVal("fls", (int) LastLapStyle.Black);
            SelectedLastLapStyle = LastLapStyles.FirstOrDefault(i => i.Item == selLastLapStyle) ?? LastLapStyles[0];

            var col = parser.StringVal("txtCol");
            // A blank or absent txtCol takes the preset colour; either value is then trimmed by
            // CleanColour through the setter.
            TextColourOverride = string.IsNullOrWhiteSpace(col) ? presetTextColour: col;

            // The stored option takes effect only together with double width, the same condition
            // BuildArgs applies when writing it.
            FullWidthWhenNoDriverMessage = DoubleWidth && parser.BoolVal("fullWidthOption", false);
        }

        /// <summary>
        /// Lists installed system font families by their en-US family name, skipping families that
        /// have none, and sorts the names alphabetically.
        /// </summary>
        private List<string> GetFonts()
        {
            var fonts = new List<string>();
            foreach (var f in System.Windows.Media.Fonts.SystemFontFamilies)
            {
                if (f.FamilyNames.TryGetValue(System.Windows.Markup.XmlLanguage.GetLanguage("en-US"), out var name))
                    fonts.Add(name);                
            }

            return fonts.OrderBy(x => x).ToList();
        }

        /// <summary>
        /// Returns null and strings shorter than six characters unchanged; otherwise keeps the last
        /// six characters behind a '#'. For example "FF8800" and "#FF8800" both become "#FF8800",
        /// and "#80FF8800" also becomes "#FF8800".
        /// </summary>
        private string CleanColour(string value)
        {
            if (value == null || value.Length < 6)
                return value;

            return "#" + value.Substring(value.Length - 6);
        }
    }
}
