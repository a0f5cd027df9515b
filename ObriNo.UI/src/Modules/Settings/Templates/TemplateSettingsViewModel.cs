/*
 * A PIN-guarded settings page that lists the timing service's General event templates and opens a
 * details view for the chosen one. The list is fully reloaded on initialization and on every
 * ShowArchived change. After the first load, three service event streams patch it in place:
 * updates edit an entry, additions insert one at its sorted position, and deletions remove it.
 * Selecting a template resolves a new TemplateDetailsViewModel for that template id and makes it
 * the conductor's single active item. Deactivating the page clears the login state, so the PIN has
 * to be entered again.
 */
using System;
using System.Threading;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using Caliburn.Micro;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.UI.Infrastructure;

namespace ObriNo.UI.Modules.Settings.Templates
{
    public class TemplateSettingsViewModel : Conductor<TemplateDetailsViewModel>.Collection.OneActive, ISettingsViewModel
    {
        private readonly ITimingServiceClient _timingServiceClient;
        private readonly IResolutionContext _resolutionContext;
        private readonly IDispatcherScheduler _dispatcherScheduler;
        private readonly ILogger _logger;

        /// <summary>
        /// Backing field for SelectedTemplate; the setter keeps its ItemSelected flag in step, so
        /// at most one list entry is marked selected through it.
        /// </summary>
        private TemplateViewModel _selectedTemplates;
        private IDisposable _templateChangedSubscription;
        private IDisposable _templateAddedSubscription;
        private IDisposable _templateDeletedSubscription;
        private bool _showArchived;

        private bool _loggedIn;
        private string _pin;
        private string _loginError;

        public TemplateSettingsViewModel(ITimingServiceClient timingServiceClient, IServiceLocator serviceLocator, IDispatcherScheduler dispatcherScheduler, ILogger logger)
        {
            _timingServiceClient = timingServiceClient;
            _resolutionContext = serviceLocator.RootResolutionContext;
            _dispatcherScheduler = dispatcherScheduler;
            _logger = logger;
            Templates = new BindableCollection<TemplateViewModel>();
            DisplayName = "Templates";
        }

        public int Order => 200;

        public bool Show => true;

        public bool LoggedIn
        {
            get => _loggedIn;
            set => Set(ref _loggedIn, value);
        }

        public string Pin
        {
            get => _pin;
            set => Set(ref _pin, value);
        }

        public string LoginError
        {
            get => _loginError;
            set => Set(ref _loginError, value);
        }

        public IObservableCollection<TemplateViewModel> Templates { get; private set; }

        public TemplateViewModel SelectedTemplate
        {
            get => _selectedTemplates;
            set
            {
                // The old entry is unmarked before the reference is replaced, otherwise two rows
                // would show as selected.
                if (_selectedTemplates != null)
                {
                    _selectedTemplates.ItemSelected = false;
                }

                _selectedTemplates = value;
                if (value != null)
                {
                    // Each selection resolves a fresh details view model keyed by the template id,
                    // including the blank entry from AddTemplate.
                    var item = _resolutionContext.Resolve<TemplateDetailsViewModel>(With.Item(value.TemplateId));
                    ActivateItemAsync(item);
                    _selectedTemplates.ItemSelected = true;
                }
            }
        }

        public bool ShowArchived
        {
            get => _showArchived;
            set
            {
#pragma warning disable 4014
                // The setter raises the change itself and starts a reload without awaiting it;
                // errors are routed to the logger with the property name as context.
                _showArchived = value;
                NotifyOfPropertyChange(nameof(ShowArchived));
                LoadTemplates().NotAwaited(_logger, nameof(ShowArchived));
#pragma warning restore 4014
            }
        }

        public void Authorize()
        {
            // Exact, case-sensitive comparison against the stored application setting; any
            // mismatch logs the user out and sets the error text.
            if (Pin == Properties.Settings.Default.TemplatesPin)
            {
                LoggedIn = true;
                LoginError = null;
            }
            else
            {
                LoggedIn = false;
                LoginError = "Pin is invalid";
            }            
        }

        protected override async Task OnInitializeAsync(CancellationToken cancellationToken)
        {
            await base.OnInitializeAsync(cancellationToken);
            // The field is set directly instead of through the setter, which would start a second,
            // unawaited reload.
            _showArchived = false;
            NotifyOfPropertyChange(nameof(ShowArchived));

#pragma warning disable 4014
            // Subscribing only after this load means the incremental handlers work on the loaded
            // list instead of being wiped by its Clear.
            await LoadTemplates();
#pragma warning restore 4014
            // Handlers change the bound collection, so they are moved onto the dispatcher
            // scheduler first.
            _templateChangedSubscription = _timingServiceClient.EventTemplateUpdated
                .ObserveOn(_dispatcherScheduler)
                .Subscribe(x =>
                {
                    var vm = Templates.FirstOrDefault(p => p.TemplateId == x.EventTemplateId);

                    if (vm != null)
                    {
                        vm.TemplateName = x.TemplateName;
                        vm.GroupName = x.GroupName;
                        vm.Sequence = x.Sequence;
                        if (vm.ItemSelected)
                        {
                            ActivateItemAsync(ActiveItem);
                        }
                    }
                });

            _templateAddedSubscription = _timingServiceClient.EventTemplateAdded
                .ObserveOn(_dispatcherScheduler)
                .Subscribe(x =>
                {
                    // Same filter as LoadTemplates, so the list only ever holds General templates.
                    if (x.EventType != Core.Enums.EventType.General)
                    {
                        return;
                    }

                    var vm = (new TemplateViewModel
                    {
                        TemplateId = x.EventTemplateId, 
                        TemplateName = x.TemplateName
                    });
                    for (int i = 0; i < Templates.Count; i++)
                    {
                        // order by group name, then sequence, then name
                        if (SortTemplate(Templates[i], x.TemplateName, x.GroupName, x.Sequence) >= 0)
                        {
                            Templates.Insert(i, vm);
                            return;
                        }
                    }
                    Templates.Add(vm);
                });

            _templateDeletedSubscription = _timingServiceClient.EventTemplateDeleted
                .ObserveOn(_dispatcherScheduler)
                .Subscribe(x =>
                {
                    var vm = Templates.FirstOrDefault(p => p.TemplateId == x.EventTemplateId);
                    if (vm != null)
                    {
                        // The open details view is closed before its template leaves the list.
                        if (ActiveItem?.TemplateId == x.EventTemplateId)
                        {
                            DeactivateItemAsync(ActiveItem, true);
                        }

                        Templates.Remove(vm);

                        // Selection flags are recomputed against whatever item stays active after
                        // the deactivation above.
                        foreach (var templateViewModel in Templates)
                        {
                            templateViewModel.ItemSelected = templateViewModel.TemplateId == ActiveItem?.TemplateId;
                        }
                    }
                });
        }

        protected override async Task OnDeactivateAsync(bool close, CancellationToken cancellationToken)
        {
            // Runs on every deactivation, not only on close, so leaving the page always requires
            // the PIN again.
            LoggedIn = false;
            Pin = "";
            LoginError = null;
            await base.OnDeactivateAsync(close, cancellationToken);
        }

        private async Task LoadTemplates()
        {
            var result = await _timingServiceClient.Templates.GetEventTemplates(true);
            // On failure the current list is left as it is.
            if (result.Success)
            {
                Templates.Clear();
                // Same order as SortTemplate uses for live inserts: group name, then sequence,
                // then template name.
                Templates.AddRange(result.Templates
                    .Where(t => t.EventType == Core.Enums.EventType.General)
                    .OrderBy(x => x.GroupName)
                    .ThenBy(x => x.Sequence)
                    .ThenBy(x => x.Name)
                    .Select(p => new TemplateViewModel
                    {
                        TemplateId = p.Id, 
                        TemplateName = p.Name, 
                        GroupName = p.GroupName,
                        Sequence = p.Sequence
                    }));
            }
        }

        public void AddTemplate()
        {
            // A view model with no id, which opens an empty details view for a new template.
            SelectedTemplate = new TemplateViewModel();
        }

        private static int SortTemplate(TemplateViewModel vm, string name, string group, double sequence)
        {
            // Ordinal, case-insensitive comparison; a null group sorts before any non-null group.
            // Example: "alpha" against "Beta" gives a negative value, so the existing entry stays
            // ahead.
            var result = string.Compare(vm.GroupName, group, StringComparison.OrdinalIgnoreCase);
            if (result == 0)
            {
                result = vm.Sequence.CompareTo(sequence);
            }
            if (result == 0)
            {
                result = string.Compare(vm.TemplateName, name, StringComparison.OrdinalIgnoreCase);
            }
            return result;
        }
    }
}
