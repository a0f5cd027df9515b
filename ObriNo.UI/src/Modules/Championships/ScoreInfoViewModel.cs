/*
 * Wraps a championship score record for display, passing its fields through read-only except
 * MustCount, which can be overridden locally and reported to a callback. A companion converter
 * turns the wrapper into score text for string targets. It parses edited text back into a new
 * wrapper carrying a manual score, or into a nullable double.
 */
using System;
using System.Windows;
using System.Windows.Data;
using ObriNo.Core.Extensions;
using ObriNo.Core.UI.Infrastructure;
using ObriNoService.Contracts.Dto;


namespace ObriNo.UI.Modules.Championships {
    public class ScoreInfoViewModel : NotifyObject {

        private readonly ChampionshipScoreInfo _score;

        /// <summary>
        /// Null until set; after that it overrides the record's MustCount, and the record itself is
        /// not changed here.
        /// </summary>
        private bool? _mustCount;

        public ScoreInfoViewModel(ChampionshipScoreInfo score) {
            _score = score;
        }

        /// <summary>
        /// Receives the wrapped record paired with the newly requested value.
        /// </summary>
        public Action<Tuple<ChampionshipScoreInfo, bool>> MustCountChanged { get; set; }

        public double? Value => _score.Score;

        public bool HasValue => Value != null;

        public bool Dropped => _score.Dropped;

        public bool Abandoned => _score.Abandoned;

        public bool Excluded => _score.Excluded;

        public string ExclusionCode => _score.ExclusionCode;

        public short? Position => _score.Position;

        public string PositionString => HasPosition ? Position.GetValueOrDefault().ToPosition() : "";

        /// <summary>
        /// Zero and negative positions count as absent and show empty text.
        /// </summary>
        public bool HasPosition => _score.Position != null && _score.Position > 0;

        public bool MustCount {
            get { return _mustCount ?? _score.MustCount; }
            set {
                // The callback runs on every set, even for an unchanged value, and before the
                // local value is stored.
                MustCountChanged?.Invoke(Tuple.Create(_score, value));
                _mustCount = value;
                NotifyOfPropertyChange(nameof(MustCount));
            }
        }

        public bool IsAdjusted => _score.IsAdjusted;

        public bool NonMember => _score.NonMember;

    }

    public class ScoreInfoValueConverter : IValueConverter {

        /// <summary>
        /// The converter holds no state, so one shared instance serves all bindings.
        /// </summary>
        public static readonly ScoreInfoValueConverter Instance = new ScoreInfoValueConverter();

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            // Only string targets are converted, and a null score becomes empty text; anything
            // else passes through unchanged.
            if (value is ScoreInfoViewModel && targetType == typeof(String)) return ((ScoreInfoViewModel)value).Value?.ToString() ?? string.Empty;

            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            var strValue = value as string;
            if (targetType == typeof (ScoreInfoViewModel)) {
                // Blank text yields a wrapper with no score and every flag false.
                if (string.IsNullOrWhiteSpace(strValue))
                    return new ScoreInfoViewModel(new ChampionshipScoreInfo { SessionTypeCode = string.Empty, RoundNumber = 0, ScoreNumber = 0, TrueScore = null, Dropped = false, Excluded = false, ExclusionCode = "", MustCount = false, IsAdjusted = false, Abandoned = false, Position = null });
                double score;
                // double.TryParse here uses the current culture, not the culture argument;
                // UnsetValue tells the binding no value was produced.
                if (!double.TryParse(strValue, out score))
                    return DependencyProperty.UnsetValue;
                // "3.5" yields a wrapper whose ManualScore is 3.5 and whose other fields are
                // defaults.
                return new ScoreInfoViewModel(new ChampionshipScoreInfo { SessionTypeCode = string.Empty, RoundNumber = 0, ScoreNumber = 0, TrueScore = null, Dropped = false, Excluded = false, ExclusionCode = "", MustCount = false, IsAdjusted = false, Abandoned = false, Position = null, ManualScore = score });
            }

            // Blank text gives null and invalid text gives UnsetValue, so "12" becomes 12.0.
            if (targetType == typeof (double?)) {
                if (string.IsNullOrWhiteSpace(strValue))
                    return null;
                double score;
                if (!double.TryParse(strValue, out score))
                    return DependencyProperty.UnsetValue;
                return score;
            }

            // Any other target type gets the incoming value back unchanged.
            return value;
        }

    }
}
