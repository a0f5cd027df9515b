/*
 * Edits a TV screen's delay, hold, minimum, maximum and team settings and converts them to and
 * from an argument string with ScreenArgsBuilder and ScreenArgsParser, using the same keys in both
 * directions.
 */
using System.Threading.Tasks;
using ObriNo.Core.UI.Infrastructure;

namespace ObriNo.UI.Modules.Tv.Playlists.ScreenSettings
{
    public class LeaderboardTvScreenConfigurationViewModel : NotifyObject, ITvScreenConfigurationViewModel
    {
        private int? _delay;
        private int? _hold;
        private bool _team;
        private int? _min;
        private int? _max;

        public int? Delay
        {
            get => _delay;
            set => Set(ref _delay, value);
        }

        public int? Hold
        {
            get => _hold;
            set => Set(ref _hold, value);
        }

        public int? Min
        {
            get => _min;
            set => Set(ref _min, value);
        }

        public int? Max
        {
            get => _max;
            set => Set(ref _max, value);
        }

        public bool Team
        {
            get => _team;
            set => Set(ref _team, value);
        }

        /// <summary>
        /// Team is handed to the builder as a bool, and the nullable values are handed over as they
        /// are, unset ones included.
        /// </summary>
        public string BuildArgs()
        {
            return new ScreenArgsBuilder()
                .With("delay", Delay)
                .With("hold", Hold)
                .With("team", Team)
                .With("min", Min)
                .With("max", Max)
                .Build();
        }

        /// <summary>
        /// No service call is needed, so a completed task is returned; a missing team key reads as
        /// false.
        /// </summary>
        public Task Initialize(string args)
        {
            var parser = new ScreenArgsParser(args);

            Delay = parser.NullableIntVal("delay");
            Hold = parser.NullableIntVal("hold");
            Min = parser.NullableIntVal("min");
            Max = parser.NullableIntVal("max");
            Team = parser.BoolVal("team", false);

            return Task.FromResult(true);
        }
    }
}
