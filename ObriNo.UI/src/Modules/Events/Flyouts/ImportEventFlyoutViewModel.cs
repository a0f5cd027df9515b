/*
 * Runs a flyout wizard that imports an external event, either from the timing service or from a
 * local JSON file, and creates a composite event from it. Show stores the caller's context and
 * either asks to confirm a re-import or starts InitiateImport, which lists promoters for a file
 * import or loads the event directly. The loaded ImportEventDetailsInfo is kept in _eventInfo and
 * handed to each step through ShowStep; NextStep and GoBack move between the two cached steps. The
 * current step's PropertyChanged re-raises the navigation flags the view binds to. Finish applies
 * step two's template durations to every class group and sends _eventInfo to
 * CreateCompositeEventFromImport, closing the flyout on success.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Caliburn.Micro;
using MahApps.Metro.Controls;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Command.Import;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Dto.Import;

namespace ObriNo.UI.Modules.Events.Flyouts
{
    public class ImportEventFlyoutViewModel : FlyoutBaseViewModel, IImportEventFlyoutViewModel
    {
        private readonly ITimingServiceClient _timingServiceClient;
        private IStepViewModel _currentStep;
        private string _errorMessage;
        private ImportEventDetailsInfo _eventInfo;
        private string _importFileName;
        /// <summary>
        /// Set for the duration of InitializeImport so a second call while LoadEvent is awaited
        /// returns at once.
        /// </summary>
        private bool _initializing;
        private string _loadingMessage;
        private PromoterListInfo _selectedPromoter;
        private bool _showDetailsPanel;
        private bool _showImportDetails;
        private bool _showLoadingPanel;
        private bool _showSelectFile;

        private IStepViewModel _step1;
        /// <summary>
        /// Typed concretely because Finish calls GetTemplateSessionDurations on it.
        /// </summary>
        private ClubImportStep2ViewModel _step2;
        private bool _showConfirmation;
        private int _promoterId;
        private string _externalEventId;
        private bool _importFromFile;
        /// <summary>
        /// Supplied by Show and run by OpenEvent.
        /// </summary>
        private Func<Task> _openEvent;
        private DateTime _lastImportDateTime;
        private string _importDateTimeMessage;
        private bool _isCreatingEvent;
        private DateTime _externalEventDate;

        public ImportEventFlyoutViewModel(ITimingServiceClient timingServiceClient) : base("ImportEvent", "Import event", Position.Left)
        {
            _timingServiceClient = timingServiceClient;
            Promoters = new BindableCollection<PromoterListInfo>();
        }

        public IObservableCollection<PromoterListInfo> Promoters { get; }

        public PromoterListInfo SelectedPromoter
        {
            get { return _selectedPromoter; }
            set { Set(ref _selectedPromoter, value); }
        }

        public string ImportFileName
        {
            get { return _importFileName; }
            set
            {
                Set(ref _importFileName, value);
                // CanStartFileImport is derived from this value, so its change is raised here by
                // hand.
                NotifyOfPropertyChange("CanStartFileImport");
            }
        }

        public bool CanStartFileImport => !string.IsNullOrWhiteSpace(ImportFileName);

        public IStepViewModel CurrentStep
        {
            get { return _currentStep; }
            set { Set(ref _currentStep, value); }
        }

        public string LoadingMessage
        {
            get { return _loadingMessage; }
            set { Set(ref _loadingMessage, value); }
        }

        public string ErrorMessage
        {
            get { return _errorMessage; }
            set { Set(ref _errorMessage, value); }
        }

        public bool ShowLoadingPanel
        {
            get { return _showLoadingPanel; }
            set { Set(ref _showLoadingPanel, value); }
        }

        public bool ShowDetailsPanel
        {
            get { return _showDetailsPanel; }
            set { Set(ref _showDetailsPanel, value); }
        }

        public bool ShowSelectFile
        {
            get { return _showSelectFile; }
            set { Set(ref _showSelectFile, value); }
        }

        public bool ShowImportDetails
        {
            get { return _showImportDetails; }
            set { Set(ref _showImportDetails, value); }
        }

        public bool ShowConfirmation
        {
            get { return _showConfirmation; }
            set { Set(ref _showConfirmation, value); }
        }

        /// <summary>
        /// These flags are computed from CurrentStep and are not raised by its setter; ShowStep and
        /// OnStepDataChanged raise them instead.
        /// </summary>
        public bool CanNextStep => CurrentStep != null && CurrentStep.IsValid;

        public bool ShowNextStep => CurrentStep != null && !CurrentStep.IsLastStep;

        public bool CanGoBack => CurrentStep != null && !CurrentStep.IsFirstStep;

        public bool ShowGoBack => CurrentStep != null && !CurrentStep.IsFirstStep;

        public bool CanFinish => CurrentStep != null && CurrentStep.IsLastStep && CurrentStep.IsValid && !IsCreatingEvent;

        public bool ShowFinish => CurrentStep != null && CurrentStep.IsLastStep;

        public bool IsCreatingEvent
        {
            get { return _isCreatingEvent; }
            set
            {
                Set(ref _isCreatingEvent, value);
                // Makes CanFinish false while Finish awaits the service, disabling a second
                // submission.
                NotifyOfPropertyChange("CanFinish");
            }
        }

        public DateTime LastImportDateTime
        {
            get { return _lastImportDateTime; }
            set { Set(ref _lastImportDateTime, value); }
        }

        public string ImportDateTimeMessage
        {
            get { return _importDateTimeMessage; }
            set { Set(ref _importDateTimeMessage, value); }
        }

        public async Task Show(int promoterId, string externalEventId, DateTime externalEventDate, bool importFromFile, bool hasBeenImported, DateTime importDateTime, Func<Task> openEvent)
        {
            try
            {
                _promoterId = promoterId;
                _externalEventId = externalEventId;
                _externalEventDate = externalEventDate;
                _importFromFile = importFromFile;
                _openEvent = openEvent;
                LastImportDateTime = importDateTime;
                // Reset on each Show so a previous run cannot leave Finish disabled.
                IsCreatingEvent = false;
                IsOpen = true;
                if (hasBeenImported)
                {
                    ShowSelectFile = false;
                    ShowImportDetails = false;
                    ShowConfirmation = true;
                    // The "on ... at ..." clause is added only when importDateTime is not earlier
                    // than a fixed cutoff, so a default DateTime yields the question without a
                    // time; :d and :t use the current culture's short date and time.
                    ImportDateTimeMessage = "Are you sure you want to re-import the event, or did you want to re-open the event you previously imported" + (importDateTime < new DateTime(2018,1,1) ? "" : $" on {importDateTime:d} at {importDateTime:t}") + "?";
                }
                else
                {
                    await InitiateImport();
                }
            }
            catch (Exception e)
            {
            }
        }

        public async Task OpenEvent()
        {
            try
            {
                await _openEvent();
                // The flyout closes only once the callback completes; if it throws, the flyout
                // stays open.
                IsOpen = false;
            }
            catch (Exception e)
            {
            }
        }

        public async Task InitiateImport()
        {
            if (_importFromFile)
            {
                ShowSelectFile = true;
                ShowImportDetails = false;
                ShowConfirmation = false;
                // Cleared before reloading so repeated calls do not duplicate entries; if
                // GetPromoters fails the list stays empty and SelectedPromoter is not reassigned.
                Promoters.Clear();
                var getPromotersResult = await _timingServiceClient.GetPromoters();
                if (getPromotersResult.Success)
                {
                    Promoters.AddRange(getPromotersResult.Promoters);
                    // Preselects the first promoter, or null for an empty list.
                    SelectedPromoter = Promoters.FirstOrDefault();
                }
            }
            else
            {
                ShowSelectFile = false;
                ShowImportDetails = true;
                ShowConfirmation = false;
                await InitializeImport(_promoterId, _externalEventId, _externalEventDate);
            }
        }

        private async Task InitializeImport(int promoterId, string externalEventId, DateTime externalEventDate)
        {
            if (_initializing == true)
            {
                return;
            }
            try
            {
                _initializing = true;
                ShowSelectFile = false;
                ShowImportDetails = true;
                LoadingMessage = "Retrieving event details...";
                ErrorMessage = null;
                ShowLoadingPanel = true;
                ShowDetailsPanel = false;
                // Both steps are discarded so steps for a newly loaded event are always built
                // fresh.
                CurrentStep = null;
                _step1 = null;
                _step2 = null;
                var loadEventResponse = await _timingServiceClient.Import.LoadEvent(promoterId, externalEventId, externalEventDate);
                if (loadEventResponse.Success)
                {
                    _eventInfo = loadEventResponse.Event;
                    if (_step1 == null)
                    {
                        _step1 = new ClubImportStep1ViewModel(_timingServiceClient);
                    }
                    // ShowStep passes _eventInfo to the step, so it has to be assigned first.
                    ShowStep(_step1);
                    ShowDetailsPanel = true;
                    ShowLoadingPanel = false;
                }
                else
                {
                    // On failure the loading panel stays visible and shows ErrorMessage; the
                    // details panel remains hidden.
                    ErrorMessage = "An error occurred loading event details" + Environment.NewLine + loadEventResponse.Error;
                }
            }
            catch (Exception e)
            {
                ErrorMessage = "Unable to load event details. " + e.Message;
            }
            finally
            {
                // Cleared in finally so a thrown load does not block later attempts.
                _initializing = false;
            }
        }

        /// <summary>
        /// Has no re-entry guard and no catch, so failures propagate to StartFileImport; unlike
        /// InitializeImport it shows the details panel even when the load fails, leaving no current
        /// step.
        /// </summary>
        private async Task InitializeImportFromFile(int promoterId, string importFilePath)
        {
            ShowSelectFile = false;
            ShowImportDetails = true;
            LoadingMessage = "Retrieving event details...";
            ErrorMessage = null;
            ShowLoadingPanel = true;
            ShowDetailsPanel = false;
            CurrentStep = null;
            _step1 = null;
            _step2 = null;
            byte[] compressedData;
            using (var fs = System.IO.File.OpenRead(importFilePath))
            using (var ms = new System.IO.MemoryStream())
            {
                // The inner using disposes the gzip stream first, writing its final block into ms
                // before the bytes are taken.
                using (var gzs = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Compress))
                {
                    await fs.CopyToAsync(gzs, 4096);
                }
                // ToArray copies only the written data, which is still readable after the gzip
                // stream has closed ms.
                compressedData = ms.ToArray();
            }
            // The path is sent alongside the compressed file contents.
            var loadEventResponse = await _timingServiceClient.Import.LoadEventFromFile(promoterId, importFilePath, compressedData);
            if (loadEventResponse.Success)
            {
                _eventInfo = loadEventResponse.Event;
                if (_step1 == null)
                {
                    _step1 = new ClubImportStep1ViewModel(_timingServiceClient);
                }
                ShowStep(_step1);
            }
            ShowDetailsPanel = true;
            ShowLoadingPanel = false;
        }

        public void BrowseForImportFile()
        {
            var ofd = new System.Windows.Forms.OpenFileDialog();
            ofd.CheckFileExists = true;
            // Only .json files are offered; cancelling the dialog leaves ImportFileName unchanged.
            ofd.Filter = "Import files|*.json";
            ofd.Multiselect = false;
            if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                ImportFileName = ofd.FileName;
            }
        }

        public async Task StartFileImport()
        {
            // Guards direct calls as well as the CanStartFileImport binding.
            if (string.IsNullOrWhiteSpace(ImportFileName))
            {
                return;
            }
            try
            {
                // SelectedPromoter is null when no promoters were loaded; the resulting exception
                // is reported below.
                await InitializeImportFromFile(SelectedPromoter.PromoterId, ImportFileName);
            }
            catch (Exception e)
            {
                ErrorMessage = "Unable to load event details. " + e.Message;
            }
        }

        private void ShowStep(IStepViewModel stepViewModel)
        {
            if (CurrentStep != null)
            {
                // Unsubscribes the outgoing step so it no longer raises the wizard's flags.
                CurrentStep.PropertyChanged -= OnStepDataChanged;
            }

            CurrentStep = stepViewModel;
            if (CurrentStep != null)
            {
                // Subscribed before Initialize so changes the step makes while initializing are
                // seen; the callback lets the step report changes that are not property
                // notifications.
                CurrentStep.PropertyChanged += OnStepDataChanged;
                stepViewModel.Initialize(_eventInfo, OnStepDataChanged);
            }

            NotifyOfPropertyChange("ShowNextStep");
            NotifyOfPropertyChange("ShowGoBack");
            NotifyOfPropertyChange("CanGoBack");
            NotifyOfPropertyChange("ShowFinish");
            NotifyOfPropertyChange("CanFinish");
        }

        void OnStepDataChanged(object sender, PropertyChangedEventArgs e)
        {
            // Adapts the PropertyChanged signature to the parameterless callback given to steps.
            OnStepDataChanged();
        }

        void OnStepDataChanged()
        {
            NotifyOfPropertyChange("CanNextStep");
            NotifyOfPropertyChange("CanFinish");
        }

        public void NextStep()
        {
            if (CurrentStep is ClubImportStep1ViewModel)
            {
                if (_step2 == null)
                {
                    // Step two is created once per loaded event and reused, so going back and
                    // forward keeps its state.
                    _step2 = new ClubImportStep2ViewModel(_timingServiceClient);
                }
                ShowStep(_step2);
            }
        }

        public void GoBack()
        {
            // Only step two can go back; it returns to the cached step one.
            if (CurrentStep == _step2)
            {
                ShowStep(_step1);
            }
        }

        public async Task Finish()
        {
            ErrorMessage = null;
            try
            {
                IsCreatingEvent = true;
                // Durations are keyed by (template, class code); _step2 must have been created,
                // since it is dereferenced here.
                var durations = _step2.GetTemplateSessionDurations();
                foreach (var group in _eventInfo.ClassGroups)
                {
                    // Example: ClassCodes "A,B" with template T tries (T,"A"), (T,"B"), then
                    // (T,""), taking the first key present, so the empty code acts as a
                    // template-wide fallback; with no match the default value is stored.
                    group.TemplateDurations = group.ClassCodes.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                                           .Concat(new[] { String.Empty })
                                                           .Where(cc => durations.ContainsKey(Tuple.Create(group.Template, cc)))
                                                           .Select(cc => durations[Tuple.Create(group.Template, cc)])
                                                           .FirstOrDefault();
                }

                var createCompositeEventResponse = await _timingServiceClient.CreateCompositeEventFromImport(_eventInfo);
                if (createCompositeEventResponse.Success)
                {
                    // The flyout closes only on success; otherwise the service error is shown and
                    // the wizard stays open.
                    IsOpen = false;
                }
                else
                {
                    ErrorMessage = "Unable to create event: " + createCompositeEventResponse.Error;
                }
            }
            catch (Exception e)
            {
            }
            finally
            {
                // Reset in finally so Finish is enabled again after any failure.
                IsCreatingEvent = false;
            }
        }
    }
}
