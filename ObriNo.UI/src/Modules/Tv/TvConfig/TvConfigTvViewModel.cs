/*
 * Lists the TV configurations known to the timing service and shows a detail screen for the one
 * selected. Activation loads the list in the background and subscribes to added, updated and
 * deleted notifications, each of which reloads the whole list. Deactivation disposes those
 * subscriptions. Selecting a TV activates the shared detail view model and asks it to initialize
 * for that TV, while clearing the selection activates no screen.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using ObriNo.UI.Extensions;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Notification;
using Caliburn.Micro;

namespace ObriNo.UI.Modules.Tv.TvConfig
{
    public class TvConfigTvViewModel : Conductor<ScreenEx>.Collection.OneActive, ITvViewModel
    {
        private readonly ITimingServiceClient _timingServiceClient;
        private readonly TvDetailViewModel _detailViewModel;
        private readonly BindableCollection<TvViewModel> _tvs;
        
        private TvViewModel _selectedTv;
        
        private readonly List<IDisposable> _subscriptions = new List<IDisposable>();
        
        public TvConfigTvViewModel(
            ITimingServiceClient timingServiceClient,
            TvDetailViewModel detailViewModel)
        {
            _timingServiceClient = timingServiceClient;
            _detailViewModel = detailViewModel;
            _tvs = new BindableCollection<TvViewModel>();
            DisplayName = "TVs";
        }

        public int Order => 10;
        public bool Show => true;
        /// <summary>
        /// Each read returns a new subject that this class never pushes values into.
        /// </summary>
        public IObservable<bool> VisibilityChanged => new Subject<bool>();

        #region Properties
        
        public IObservableCollection<TvViewModel> Tvs => _tvs;

        public TvViewModel SelectedTv
        {
            get => _selectedTv;
            set
            {
                Set(ref _selectedTv, value);
                // With no selection, the conductor is asked to activate null, leaving no detail
                // screen active.
                if (value == null)
                {
                    ActivateItemAsync(default(ScreenEx));
                }
                else
                {
                    ActivateItemAsync(_detailViewModel);
                    AsyncEx.InvokeAsync(() => _detailViewModel.InitializeForTv(value));
                }
                
                // Flags every TV whose Id equals the new selection's Id; a null selection clears
                // the flag on all of them.
                foreach (var tv in _tvs)
                    tv.Selected = tv.Id == value?.Id;
            }
        }
        
        #endregion

        #region Command Handling

        protected override async Task OnActivateAsync(CancellationToken cancellationToken)
        {
            await base.OnActivateAsync(cancellationToken);
            // The load is started without waiting for it, so subscriptions are set up while the
            // list may still be loading.
            AsyncEx.InvokeAsync(LoadTvs);
            
            InitializeSubscriptions();
        }

        private async Task LoadTvs()
        {
            try
            {
                var response = await _timingServiceClient.Tv.GetTvConfigurations();
                if (!response.Success)
                    return;

                // The selection is captured before the list is cleared so it can be found again
                // among the new items.
                var selectedTv = SelectedTv;
                _tvs.Clear();
                // Unconfigured TVs, those without a friendly name or a playlist, sort first
                // because false orders before true. Ties are then ordered by name, then by most
                // recently seen first.
                _tvs.AddRange(response.Configs
                    .Select(c => new TvViewModel
                    {
                        Id = c.Id,
                        FriendlyName = c.FriendlyName,
                        ScreenWidth = c.ScreenWidth,
                        ScreenHeight = c.ScreenHeight,
                        ShowBorder = c.ShowBorder,
                        Hostname = c.Hostname,
                        FormattedHostName = c.FormattedHostname,
                        IpAddress = c.IpAddress,
                        MacAddress = c.MacAddress,
                        ScreenId = c.ScreenId,
                        LastSeen = c.LastSeen,
                        PlaylistId = c.Playlist?.Id ?? 0,
                        PlaylistName = c.Playlist?.Name,
                        Selected = false,
                        Configured = !string.IsNullOrWhiteSpace(c.FriendlyName) && c.Playlist != null
                    })
                    .OrderBy(c => c.Configured)
                    .ThenBy(c => c.FriendlyName)
                    .ThenByDescending(c => c.LastSeen));

                // A saved TV with an Id above zero is matched by Id; any other is matched on IP
                // address, MAC address and hostname. If no item matches, SelectedTv becomes null
                // and the detail screen is no longer the active item.
                if (selectedTv != null)
                {
                    SelectedTv = _tvs.FirstOrDefault(x =>
                    {
                        return selectedTv.Id > 0
                            ? x.Id == selectedTv.Id
                            : x.IpAddress == _selectedTv.IpAddress && x.MacAddress == _selectedTv.MacAddress && x.Hostname == _selectedTv.Hostname;

                    });
                }
            }
            catch (Exception)
            {
                // Ignore
            }
        }
        
        protected override async Task OnDeactivateAsync(bool close, CancellationToken cancellationToken)
        {
            // Subscriptions are removed on every deactivation because each activation adds a new
            // set. Keeping them would make one service event trigger several reloads.
            DisposeSubscriptions();
            await base.OnDeactivateAsync(close, cancellationToken);
        }

        #endregion
        #region Subscription Handling
        
        private void InitializeSubscriptions()
        {
            _subscriptions.Add(_timingServiceClient.Tv.TvConfigurationAdded.Subscribe(async _ => await LoadTvs()));
            _subscriptions.Add(_timingServiceClient.Tv.TvConfigurationUpdated.Subscribe(async _ => await LoadTvs()));
            _subscriptions.Add(_timingServiceClient.Tv.TvConfigurationDeleted.Subscribe(async _ => await LoadTvs()));
        }
        
        private void DisposeSubscriptions()
        {
            _subscriptions.ForEach(d => d.Dispose());
            _subscriptions.Clear();
        }
        
        #endregion
    }
}
