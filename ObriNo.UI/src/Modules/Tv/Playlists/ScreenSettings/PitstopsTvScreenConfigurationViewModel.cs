/*
 * Edits a TV screen's delay and hold settings and round-trips them through an argument string
 * under the delay and hold keys. Initialize does no asynchronous work and returns a completed
 * task.
 */
using System.Threading.Tasks;
using ObriNo.Core.UI.Infrastructure;

namespace ObriNo.UI.Modules.Tv.Playlists.ScreenSettings
{
    public class PitstopsTvScreenConfigurationViewModel : NotifyObject, ITvScreenConfigurationViewModel
    {
        private int? _delay;
        private int? _hold;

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

        /// <summary>
        /// Unset values are handed to the builder as null.
        /// </summary>
        public string BuildArgs()
        {
            return new ScreenArgsBuilder()
                .With("delay", Delay)
                .With("hold", Hold)
                .Build();
        }

        public Task Initialize(string args)
        {
            var parser = new ScreenArgsParser(args);

            Delay = parser.NullableIntVal("delay");
            Hold = parser.NullableIntVal("hold");

            return Task.FromResult(true);
        }
    }
}
