/*
 * Shows the printer settings page: a sorted list of stored printers and, as the single active
 * child, a details editor for the selected row. The list is rebuilt from the timing service on
 * initialisation and on each activation. Between reloads, three notification streams observed on
 * the dispatcher scheduler patch rows in place for updates, insert rows for additions and remove
 * rows for deletions. Each row is a nested PrinterViewModel with its own delete-confirmation
 * commands. It calls back into DeletePrinter, whose effect reaches the list only through a reload
 * or the deletion notification.
 */
using System;
using System.Threading;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ObriNo.Core.Infrastructure;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using Caliburn.Micro;
using ObriNo.Core.Extensions;
using ObriNoService.Contracts.Notification;
using ObriNoService.Contracts.Dto;

namespace ObriNo.UI.Modules.Settings.Printers
{
    public class PrinterSettingsViewModel : Conductor<PrinterDetailsViewModel>.Collection.OneActive, ISettingsViewModel
    {
        #region Fields

        private readonly ITimingServiceClient _timingServiceClient;
        /// <summary>
        /// Currently highlighted row. It may be a placeholder with PrinterId 0 created by
        /// AddPrinter, which is not part of Printers.
        /// </summary>
        private PrinterViewModel _selectedPrinter;
        private readonly IResolutionContext _resolutionContext;
        private readonly IDispatcherScheduler _dispatcherScheduler;
        private IDisposable _printerChangedSubscription;
        private IDisposable _printerAddedSubscription;
        private IDisposable _printerDeletedSubscription;

        #endregion Fields

        #region Constructors

        public PrinterSettingsViewModel(
            ITimingServiceClient timingServiceClient,
            IServiceLocator serviceLocator,
            IDispatcherScheduler dispatcherScheduler)
        {
            _timingServiceClient = timingServiceClient;
            _resolutionContext = serviceLocator.RootResolutionContext;
            _dispatcherScheduler = dispatcherScheduler;
            Printers = new BindableCollection<PrinterViewModel>();
            DisplayName = "Printers";
        }

        #endregion Constructors

        #region Properties

        public int Order => 40;

        public bool Show => true;

        public IObservableCollection<PrinterViewModel> Printers { get; private set; }

        public PrinterViewModel SelectedPrinter
        {
            get { return _selectedPrinter; }
            set
            {
                // The previous row loses its highlight before the new one gets it, so this setter
                // leaves at most one row with ItemSelected true.
                if (_selectedPrinter != null)
                {
                    _selectedPrinter.ItemSelected = false;
                }
                _selectedPrinter = value;
                if (value != null)
                {
                    // A fresh details editor is resolved for every selection, with the row's id as
                    // its constructor argument; id 0 makes it a new-printer form.
                    PrinterDetailsViewModel printerDetails = _resolutionContext.Resolve<PrinterDetailsViewModel>(new
                        TypedParameter<int>(value.PrinterId));
                    ActivateItemAsync(printerDetails);
                    _selectedPrinter.ItemSelected = true;
                }
                else
                {
                    // Null activates no editor, which leaves the details area empty.
                    ActivateItemAsync(null);
                }
            }
        }

        #endregion Properties

        #region Methods

        protected override async Task OnInitializeAsync(CancellationToken cancellationToken)
        {
            await LoadPrinters();

            // subscribe to printer changes
            _printerChangedSubscription = _timingServiceClient.PrinterUpdated
                .ObserveOn(_dispatcherScheduler)
                .Subscribe(x =>
                {
                    // Rows are matched by id, and notifications for unknown ids are dropped. Only
                    // the printer name, friendly name and default flag are copied, and setting
                    // IsDefault also refreshes the row's delete button and default label.
                    PrinterViewModel printerViewModel = Printers.FirstOrDefault(p => p.PrinterId == x.PrinterId);

                    if (printerViewModel != null)
                    {
                        printerViewModel.PrinterName = x.NewPrinterInfo.PrinterName;
                        printerViewModel.FriendlyName = x.NewPrinterInfo.FriendlyName;
                        printerViewModel.IsDefault = x.NewPrinterInfo.IsDefault;
                    }
                });

            _printerAddedSubscription = _timingServiceClient.PrinterAdded
                .ObserveOn(_dispatcherScheduler)
                .Subscribe(x =>
                {
                    // New rows get the same delete callback as loaded rows.
                    PrinterViewModel printer = new PrinterViewModel(DeletePrinter)
                    {
                        PrinterId = x.NewPrinterInfo.PrinterId,
                        FriendlyName = x.NewPrinterInfo.FriendlyName,
                        PrinterName = x.NewPrinterInfo.PrinterName,
                        IsDefault = x.NewPrinterInfo.IsDefault
                    };
                    // Insert printer in sorted order instead of always re-sorting entire list
                    for (int i = 0; i < Printers.Count; ++i)
                    {
                        // Inserts before the first row whose name sorts at or after the new one,
                        // ignoring case, so a list already in that order stays sorted. Example:
                        // with rows Alpha and Delta and a new row beta, alpha sorts before beta
                        // and Delta does not, so beta goes to index 1.
                        if (string.Compare(Printers[i].FriendlyName, x.NewPrinterInfo.FriendlyName, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            Printers.Insert(i, printer);
                            return;
                        }
                    }
                    // Reached when the list is empty or every existing name sorts before the new
                    // one.
                    Printers.Add(printer);
                });

            _printerDeletedSubscription = _timingServiceClient.PrinterDeleted
                .ObserveOn(_dispatcherScheduler)
                .Subscribe(x =>
                {
                    // Unknown ids are ignored, and neither the selection nor the details editor is
                    // changed here.
                    PrinterViewModel printerViewModel = Printers.FirstOrDefault(p => p.PrinterId == x.PrinterId);
                    if (printerViewModel != null)
                    {
                        Printers.Remove(printerViewModel);
                    }
                });

            await base.OnInitializeAsync(cancellationToken);
        }

        protected override async Task OnActivateAsync(CancellationToken cancellationToken)
        {
            // Caliburn initialises a screen before its first activation, so the first activation
            // loads the list a second time.
            await LoadPrinters();

            await base.OnActivateAsync(cancellationToken);
        }

        private async Task LoadPrinters()
        {
            // An unsuccessful response keeps the existing rows and selection.
            GetPrintersArgs.Response printersResponse = await _timingServiceClient.GetPrinters(true);
            if (printersResponse.Success)
            {
                // The selection is restored by id because the rows are replaced by new objects; 0
                // is used when nothing is selected.
                int currentSelection = SelectedPrinter == null ? 0 : SelectedPrinter.PrinterId;

                Printers.Clear();
                Printers.AddRange(printersResponse.Printers
                    .OrderBy(x => x.FriendlyName)
                    .Select(p => new PrinterViewModel(DeletePrinter)
                    {
                        PrinterId = p.PrinterId,
                        FriendlyName = p.FriendlyName,
                        PrinterName = p.PrinterName,
                        IsDefault = p.IsDefault
                    }));

                // Reassigning always resolves a new details editor, even for the same printer. If
                // no row has the remembered id, the selection becomes null and the details area is
                // cleared.
                SelectedPrinter = Printers.FirstOrDefault(p => p.PrinterId == currentSelection);
            }
        }

        public void AddPrinter()
        {
            // Selects a row that is not in Printers and has PrinterId 0, which opens an empty
            // details form. The list gains a row only through PrinterAdded or a reload.
            SelectedPrinter = new PrinterViewModel(DeletePrinter);
        }

        /// <summary>
        /// Only asks the service to delete, and any exception is ignored. The row leaves Printers
        /// when the PrinterDeleted handler or a reload removes it.
        /// </summary>
        private async Task DeletePrinter(int printerId)
        {
            try
            {
                await _timingServiceClient.DeletePrinter(printerId);
            }
            catch (Exception)
            {
                //do nothing
            }
        }

        #endregion Methods

        /// <summary>
        /// One list row: display fields plus a delete flow of request, confirm and cancel, driven
        /// by the overlay flag.
        /// </summary>
        public class PrinterViewModel : NotifyObject
        {
            private readonly RelayCommand _deletePrinterCmd;
            private readonly RelayCommand _confirmDeleteCmd;
            private readonly RelayCommand _cancelDeleteCmd;
            private bool _itemSelected;
            private string _friendlyName;
            private string _printerName;
            private bool _isDefault;
            private bool _showConfirmOverlay;

            /// <summary>
            /// deleteAction receives PrinterId as read when confirm runs, so an id assigned after
            /// construction is the one used.
            /// </summary>
            public PrinterViewModel(Func<int, System.Threading.Tasks.Task> deleteAction)
            {
                _deletePrinterCmd = new RelayCommand(() =>
                {
                    ShowConfirmOverlay = true;
                });
                
                // Confirming leaves ShowConfirmOverlay set; only the cancel command clears it.
                _confirmDeleteCmd = new RelayCommand(async () =>
                {
                    await deleteAction(PrinterId);
                });

                _cancelDeleteCmd = new RelayCommand(() =>
                {
                    ShowConfirmOverlay = false;
                });
            }

            /// <summary>
            /// Raises no change notification; rows set it only in their object initializers.
            /// </summary>
            public int PrinterId { get; set; }

            public string FriendlyName
            {
                get { return _friendlyName; }
                set { Set(ref _friendlyName, value); }
            }

            public string PrinterName
            {
                get { return _printerName; }
                set { Set(ref _printerName, value); }
            }

            public string DefaultText => IsDefault ? "Default" : "";

            public bool IsDefault
            {
                get { return _isDefault; }
                set
                {
                    Set(ref _isDefault, value);
                    // ShowDelete and DefaultText are derived from IsDefault, so they must be raised
                    // here; the default printer shows no delete button.
                    NotifyOfPropertyChange("ShowDelete");
                    NotifyOfPropertyChange("DefaultText");
                }
            }

            public bool ShowDelete => !IsDefault;

            public bool ItemSelected
            {
                get { return _itemSelected; }
                set { Set(ref _itemSelected, value); }
            }

            public bool ShowConfirmOverlay
            {
                get { return _showConfirmOverlay; }
                set { Set(ref _showConfirmOverlay, value); }
            }

            public ICommand DeletePrinterCmd => _deletePrinterCmd;
            public ICommand ConfirmDeleteCmd => _confirmDeleteCmd;
            public ICommand CancelDeleteCmd => _cancelDeleteCmd;
        }
    }
}
