/*
 * Edits one printer configuration: a blank new one when constructed with id 0, or an existing one
 * fetched from the timing service. Activation first fills the list of installed system printers,
 * then either resets the fields to defaults or loads the stored printer. It then subscribes to
 * update notifications for the same id until deactivation. _originalState holds the last stored
 * copy; CanSave compares the editable fields with it, and Save adds or updates depending on
 * whether it is null. The indexer supplies the validation messages for the name and printer
 * fields.
 */
using System;
using System.ComponentModel;
using ObriNo.Core.Extensions;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using Caliburn.Micro;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace ObriNo.UI.Modules.Settings.Printers
{
    public class PrinterDetailsViewModel : ScreenEx, IDataErrorInfo
    {
        #region Fields

        private readonly ITimingServiceClient _timingServiceClient;
        private bool _enableWrapper;
        private string _friendlyName;
        private bool _isDefault;
        private bool _isNew;
        private int _numberOfGrids;
        private int _numberOfResults;
        /// <summary>
        /// Last stored copy of the printer. Null means nothing is stored yet, which makes Save add
        /// instead of update and lets CanSave skip change detection.
        /// </summary>
        private PrinterInfo _originalState;
        private IDisposable _printerChangedSubscription;
        /// <summary>
        /// Zero means a new printer. Save replaces it with the id the service returns, which also
        /// changes what the update subscription filters on, because its predicate reads this field
        /// on every notification.
        /// </summary>
        private int _printerId;
        private string _selectedPrinter;
        private string _warningMessage;

        #endregion Fields

        #region Constructors

        public PrinterDetailsViewModel(int printerId, ITimingServiceClient timingServiceClient)
        {
            _printerId = printerId;
            _timingServiceClient = timingServiceClient;
            Printers = new BindableCollection<string>();
        }

        #endregion Constructors

        #region Properties

        public bool IsNew
        {
            get { return _isNew; }
            set { Set(ref _isNew, value); }
        }

        public string FriendlyName
        {
            get { return _friendlyName; }
            set
            {
                Set(ref _friendlyName, value);
                NotifyOfPropertyChange(nameof(CanSave));
            }
        }

        public IObservableCollection<string> Printers { get; }

        public string SelectedPrinter
        {
            get { return _selectedPrinter; }
            set
            {
                Set(ref _selectedPrinter, value);
                NotifyOfPropertyChange(nameof(CanSave));
                // The indexer checks the printer choice under the Printers key, so raising
                // Printers here makes bindings ask for that error again when the selection
                // changes.
                NotifyOfPropertyChange(nameof(Printers));
            }
        }

        public int NumberOfResults
        {
            get { return _numberOfResults; }
            set { Set(ref _numberOfResults, value);
                NotifyOfPropertyChange(nameof(CanSave));
            }
        }

        public int NumberOfGrids
        {
            get { return _numberOfGrids; }
            set { Set(ref _numberOfGrids, value);
                NotifyOfPropertyChange(nameof(CanSave));
            }
        }

        public bool IsDefault
        {
            get { return _isDefault; }
            set { Set(ref _isDefault, value);
                NotifyOfPropertyChange(nameof(CanSave));
            }
        }

        public bool EnableWrapper
        {
            get { return _enableWrapper; }
            set { Set(ref _enableWrapper, value); }
        }

        public string WarningMessage
        {
            get { return _warningMessage; }
            set { Set(ref _warningMessage, value); }
        }

        public bool CanSave
        {
            get
            {
                // Requires a non-blank name and a chosen printer. For a stored printer, at least
                // one of name, printer, result count, grid count or default flag must also differ
                // from _originalState; EnableWrapper is not compared. Example: loading a stored
                // printer and changing nothing gives false, while raising NumberOfResults from 1
                // to 2 gives true.
                return !string.IsNullOrWhiteSpace(FriendlyName) &&
                    !string.IsNullOrWhiteSpace(SelectedPrinter) && (_originalState == null || _originalState != null && (FriendlyName != _originalState.FriendlyName ||
                    SelectedPrinter != _originalState.PrinterName || NumberOfResults != _originalState.NumberOfResults || NumberOfGrids != _originalState.NumberOfGrids || IsDefault != _originalState.IsDefault));
            }
        }

        public string this[string columnName]
        {
            get
            {
                // Only FriendlyName and Printers have rules; any other column, or a valid value,
                // yields null, meaning no error.
                switch (columnName)
                {
                    case nameof(FriendlyName):
                        if (string.IsNullOrWhiteSpace(FriendlyName))
                        {
                            return "Please enter printer name";
                        }
                        break;
                    case nameof(Printers):
                        if (string.IsNullOrWhiteSpace(SelectedPrinter))
                        {
                            return "Please select printer";
                        }
                        break;
                }
                return null;
            }
        }

        public string Error
        {
            get { return null; }
        }

        #endregion Properties

        #region Methods

        protected override async void OnInitialize()
        {
            // Both values come from IsLocal, and the warning text is empty when the service is
            // local.
            EnableWrapper = _timingServiceClient.IsLocal;
            WarningMessage = _timingServiceClient.IsLocal ? string.Empty : "Printer setting can only be changed on the timing computer";

            await LoadSystemPrinters();

            base.OnInitialize();
        }

        private async Task LoadSystemPrinters()
        {
            // A failed response or any exception leaves the current list as it was.
            try
            {
                var printerResponse = await _timingServiceClient.GetSystemPrinters();
                if (printerResponse.Success)
                {
                    Printers.Clear();
                    Printers.AddRange(printerResponse.Printers);
                }
            }
            catch (Exception)
            {
                //do nothing
            }
        }

        protected override async void OnActivate()
        {
            await LoadSystemPrinters();
            // Id 0 starts a blank entry with one result, no grids, not default and no printer
            // chosen, so CanSave stays false until a name and a printer are given.
            if (_printerId == 0)
            {
                _originalState = null;
                IsNew = true;
                FriendlyName = string.Empty;
                SelectedPrinter = null;
                NumberOfResults = 1;
                NumberOfGrids = 0;
                IsDefault = false;

            }
            else
            {
                // System printers are loaded first because UpdateState can only select a name that
                // is already in Printers.
                await LoadPrinter();
            }

            // Filtered by the current _printerId so that updates to other printers are ignored.
            // Each activation creates a new subscription, and OnDeactivate disposes it.
            _printerChangedSubscription = _timingServiceClient.PrinterUpdated
                .Where(x => x.PrinterId == _printerId)
                .Subscribe(x =>
                {
                    UpdateState(x.NewPrinterInfo);
                });

            base.OnActivate();
        }

        private async Task LoadPrinter()
        {
            GetPrinterArgs.Response response = await _timingServiceClient.GetPrinter(_printerId);
            if (response.Success)
            {
                UpdateState(response.Printer);
            }
        }

        private void UpdateState(PrinterInfo printer)
        {
            // Storing the received copy resets change detection, so CanSave stays false until a
            // field is edited.
            _originalState = printer;
            IsNew = printer.PrinterId == 0;
            FriendlyName = printer.FriendlyName;
            // Picks the matching entry from the system list. If the stored name is not among the
            // installed printers, SelectedPrinter becomes null and a printer must be chosen again
            // before saving.
            SelectedPrinter = Printers.FirstOrDefault(p => p == printer.PrinterName);
            NumberOfResults = printer.NumberOfResults;
            NumberOfGrids = printer.NumberOfGrids;
            IsDefault = printer.IsDefault;
        }

        protected override void OnDeactivate(bool close)
        {
            base.OnDeactivate(close);
            _printerChangedSubscription?.SafeDispose();
            _printerChangedSubscription = null;
        }

        public async void Save()
        {
            try
            {
                bool success;
                // With no stored copy the entry is added; otherwise the existing _printerId is
                // updated.
                if (_originalState == null)
                {
                    var addResponse = await _timingServiceClient.AddPrinter(FriendlyName, SelectedPrinter, NumberOfResults, NumberOfGrids, IsDefault);
                    success = addResponse.Success;
                    if (success && addResponse.PrinterId.HasValue)
                    {
                        // Adopting the new id and reloading sets _originalState, so the next Save
                        // updates this printer and CanSave drops back to false.
                        _printerId = addResponse.PrinterId.Value;
                        await LoadPrinter();
                    }
                }
                else
                {
                    var response = await _timingServiceClient.UpdatePrinter(_printerId, FriendlyName, SelectedPrinter, NumberOfResults, NumberOfGrids, IsDefault);
                    success = response.Success;
                }

                if (success)
                {
                    // Re-evaluates the save button. An exception from either call skips this and
                    // leaves the fields as edited.
                    NotifyOfPropertyChange(nameof(CanSave));
                }
            }
            catch (Exception)
            {
                //do nothing
            }
        }

        #endregion Methods
    }
}
