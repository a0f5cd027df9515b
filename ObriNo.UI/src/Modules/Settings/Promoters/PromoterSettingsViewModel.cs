/*
 * Shows a settings page that lists promoters and opens a details view for the one selected. On
 * initialization it loads the list from the timing service client, sorted by name, and then
 * subscribes to the client's promoter-updated and promoter-added streams. Those notifications are
 * moved onto the injected scheduler before they touch the shared Promoters collection. Choosing a
 * promoter resolves a new details view model for its id and makes it the conductor's one active
 * item.
 */
using System;
using System.Threading;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using ObriNo.Core.Infrastructure;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using Caliburn.Micro;

namespace ObriNo.UI.Modules.Settings.Promoters
{
    public class PromoterSettingsViewModel : Conductor<PromoterDetailsViewModel>.Collection.OneActive, ISettingsViewModel
    {
        private readonly ITimingServiceClient _timingServiceClient;
        private readonly IResolutionContext _resolutionContext;
        private readonly IDispatcherScheduler _dispatcherScheduler;

        private PromoterViewModel _selectedPromoter;
        private IDisposable _promoterChangedSubscription;
        private IDisposable _promoterAddedSubscription;

        public PromoterSettingsViewModel(
            ITimingServiceClient timingServiceClient,
            IServiceLocator serviceLocator,
            IDispatcherScheduler dispatcherScheduler)
        {
            _timingServiceClient = timingServiceClient;
            // Captured once at construction. Each later selection resolves a new details view
            // model from this root context rather than reusing an earlier one.
            _resolutionContext = serviceLocator.RootResolutionContext;
            _dispatcherScheduler = dispatcherScheduler;
            Promoters = new BindableCollection<PromoterViewModel>();
            DisplayName = "Promoters";
        }

        public int Order => 11;

        public bool Show => true;

        public IObservableCollection<PromoterViewModel> Promoters { get; private set; }

        public PromoterViewModel SelectedPromoter
        {
            get => _selectedPromoter;
            set
            {
                // Clears the flag on the previous row first, so only the newly chosen row keeps
                // ItemSelected true.
                if (_selectedPromoter != null)
                {
                    _selectedPromoter.ItemSelected = false;
                }
                _selectedPromoter = value;
                // Setting null clears the old row's flag but leaves the current details view
                // active.
                if (value != null)
                {
                    // The anonymous object passes the id into resolution, so the new details view
                    // model is built for that promoter.
                    var detailsViewModel = _resolutionContext.Resolve<PromoterDetailsViewModel>(
                        new { PromoterId = value.PromoterId });
                    // The returned task is not awaited, so the setter returns and sets the flag
                    // before activation has finished.
                    ActivateItemAsync(detailsViewModel);
                    _selectedPromoter.ItemSelected = true;
                }
            }
        }

        [SuppressMessage("ReSharper", "AsyncConverter.AsyncVoidMethod")]
        protected override async Task OnInitializeAsync(CancellationToken cancellationToken)
        {
            await base.OnInitializeAsync(cancellationToken);
            // The subscriptions below are created only after this load completes.
            await LoadPromoters();
            _promoterChangedSubscription = _timingServiceClient.PromoterUpdated
                .ObserveOn(_dispatcherScheduler)
                .Subscribe(x =>
                {
                    // Updates whose id matches no row in the list are ignored.
                    var promoter = Promoters.FirstOrDefault(p => p.PromoterId == x.PromoterId);
                    if (promoter != null)
                    {
                        promoter.Name = x.NewPromoterInfo.Name;
                        promoter.IsDefault = x.NewPromoterInfo.IsDefaultPromoter;
                    }
                });
                
            _promoterAddedSubscription = _timingServiceClient.PromoterAdded.ObserveOn(_dispatcherScheduler).Subscribe(
                x =>
                {
                    // The new row is built from the event data alone. Its position comes from the
                    // insertion loop below, not from a reload.
                    var newPromoter = new PromoterViewModel
                    {
                        PromoterId = x.NewPromoterInfo.PromoterId,
                        Name = x.NewPromoterInfo.Name,
                        IsDefault = x.NewPromoterInfo.IsDefaultPromoter
                    };
                    // Inserts before the first existing name that compares greater or equal,
                    // ignoring case, to keep the list ordered. For example, "beta" goes into
                    // ["Privenex", "Delta"] at index 1, and an equal name goes before the existing
                    // one.
                    for (var i = 0; i < Promoters.Count; i++)
                    {
                        if (string.Compare(Promoters[i].Name, x.NewPromoterInfo.Name, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            Promoters.Insert(i, newPromoter);
                            return;
                        }
                    }
                    // Reached only when every existing name compares less, or the list is empty,
                    // so the promoter goes at the end.
                    Promoters.Add(newPromoter);
                });
        }

        private async Task LoadPromoters()
        {
            var result = await _timingServiceClient.GetPromoters();

            // If the call fails, the current list stays as it is.
            if (result.Success)
            {
                Promoters.Clear();
                // The initial order uses the default string comparison on Name, while later
                // inserts compare ordinally and ignore case.
                Promoters.AddRange(result.Promoters.OrderBy(x => x.Name)
                    .Select(p => new PromoterViewModel
                    {
                        PromoterId = p.PromoterId,
                        Name = p.Name,
                        IsDefault = p.IsDefault
                    }));
            }
        }

        public void AddPromoter()
        {
            // The blank row has PromoterId 0 and a null Name, so details are resolved with
            // PromoterId = 0. The row is not added to Promoters.
            SelectedPromoter = new PromoterViewModel();
        }

        /// <summary>
        /// Each property setter goes through Set with its backing field, so the list rows can be
        /// changed in place by the update subscription.
        /// </summary>
        public class PromoterViewModel : NotifyObject
        {
            private bool _itemSelected;
            private string _name;
            private bool _isDefault;

            public int PromoterId { get; set; }

            public string Name
            {
                get => _name;
                set => Set(ref _name, value);
            }

            public bool IsDefault
            {
                get => _isDefault;
                set => Set(ref _isDefault, value);
            }

            public bool ItemSelected
            {
                get => _itemSelected;
                set => Set(ref _itemSelected, value);
            }
        }
    }
}
