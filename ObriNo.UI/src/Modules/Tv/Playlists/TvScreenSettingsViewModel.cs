/*
 * Offers a fixed list of TV screen kinds and implements the item-type settings contract for screen
 * items. Each screen pairs a display name and an address key with its own configuration view
 * model. Initialize stores the incoming args, then selects the screen whose address matches. The
 * selection setter swaps in that screen's configuration and initializes it with the stored args.
 * Address and Args are read back from the current selection and its configuration.
 */
using System.Linq;
using System.Windows;
using ObriNo.Core.Enums;
using ObriNo.Core.UI.Infrastructure;
using ObriNoService.Client;
using Caliburn.Micro;
using ObriNo.UI.Modules.Tv.Playlists.ScreenSettings;

namespace ObriNo.UI.Modules.Tv.Playlists {
    /// <summary>
    /// Immutable pairing of a display name, the address key stored on playlist items, and the
    /// configuration view model that builds that screen's args.
    /// </summary>
    public class TvScreenViewModel {
        public TvScreenViewModel(string name, string address, ITvScreenConfigurationViewModel settingsViewModel) {
            Name = name;
            Address = address;
            SettingsViewModel = settingsViewModel;
        }

        public string Name { get; }
        public string Address { get; }
        public ITvScreenConfigurationViewModel SettingsViewModel { get; }
    }
    public class TvScreenSettingsViewModel : NotifyObject, IItemTypeSettingsViewModel {
        private BindableCollection<TvScreenViewModel> _screens;
        private TvScreenViewModel _selectedScreen;
        private ITvScreenConfigurationViewModel _screenSettings;
        private string _initialArgs;
        /// <summary>
        /// The list is built once per instance, so each configuration view model keeps its state
        /// across selection changes. Only the best laptimes and Eflag configurations receive the
        /// timing service client.
        /// </summary>
        public TvScreenSettingsViewModel(ITimingServiceClient timingServiceClient) {
            _screens = new BindableCollection<TvScreenViewModel>(new[] {
                new TvScreenViewModel("Live timing", "live", new LiveTvScreenConfigurationViewModel()),
                new TvScreenViewModel("Last session result", "result", new ResultTvScreenConfigurationViewModel()),
                new TvScreenViewModel("Next session grid", "grid", new GridTvScreenConfigurationViewModel()),
                new TvScreenViewModel("Session timer", "counter", new CounterTvScreenConfigurationViewModel()),
                new TvScreenViewModel("Best Laptimes", "bestLaptimes", new BestLaptimesTvScreenConfigurationViewModel(timingServiceClient)),
                new TvScreenViewModel("Scoreboard", "scoreboard", new ScoreboardTvScreenConfigurationViewModel()),
                new TvScreenViewModel("Pitstops", "pitstops", new PitstopsTvScreenConfigurationViewModel()),
                new TvScreenViewModel("Leaderboard", "leaderboard", new LeaderboardTvScreenConfigurationViewModel()),
                new TvScreenViewModel("Eflag", "eflag", new EflagTvScreenConfigurationViewModel(timingServiceClient))
                });
        }

        public IObservableCollection<TvScreenViewModel> Screens {
            get { return _screens; }
        }

        public TvScreenViewModel SelectedScreen {
            get { return _selectedScreen; }
            set {
                Set(ref _selectedScreen,value);
                // Setting the selection to null also clears ScreenSettings.
                ScreenSettings = value?.SettingsViewModel;
                // ScreenSettings must be assigned first so the newly selected configuration is the
                // one initialized. The same stored args are reapplied every time any screen is
                // selected.
                ScreenSettings?.Initialize(_initialArgs);
            }
        }

        public TvPlaylistItemType ItemType {
            get { return TvPlaylistItemType.Screen; }
        }

        public string Address {
            // Falls back to an empty string when no screen is selected.
            get { return SelectedScreen?.Address ?? ""; }
        }

        public string Args {
            get {
                // Unlike Address, this is null when no screen is selected.
                return ScreenSettings?.BuildArgs();
            }
        }

        public ITvScreenConfigurationViewModel ScreenSettings {
            get { return _screenSettings; }
            set { Set(ref _screenSettings, value); }
        }

        /// <summary>
        /// Args must be stored before selecting, because the SelectedScreen setter reads
        /// _initialArgs. An address that matches no screen leaves the selection and ScreenSettings
        /// null.
        /// </summary>
        public void Initialize(string address, string args) {
            _initialArgs = args;
            SelectedScreen = Screens.FirstOrDefault(s => s.Address == address);
        }

       
    }
}
