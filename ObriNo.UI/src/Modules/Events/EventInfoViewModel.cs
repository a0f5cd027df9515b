/*
 * Backs the settings panel of one open event. Initialize(eventId) must run first. It subscribes to
 * the service's event-updated and championship-changed streams for that id, loads promoters and
 * tracks, fetches the event and copies its fields into the bindable properties, builds the
 * officials rows and loads the class rows. _event stays null until all of that succeeds, and while
 * it is null CanSave, Save's fallbacks and the class and upload actions stay off. Each Print
 * method builds an options view model and gives the print options flyout a callback that requests
 * the matching report. The flyouts are registered with the shell on activation and unregistered on
 * deactivation, and Dispose ends the subscription.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using ObriNo.Core;
using ObriNo.Core.Enums;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.CommonViewModels;
using ObriNo.UI.CommonViews.Flyouts;
using ObriNo.UI.Infrastructure;
using ObriNo.UI.Messages;
using ObriNo.UI.Modules.Events.Flyouts;
using ObriNo.UI.Modules.Events.Flyouts.Import;
using ObriNoService.Client;
using ObriNoService.Contracts.Command.Reports;
using ObriNoService.Contracts.Dto;
using Caliburn.Micro;
using MahApps.Metro.Controls.Dialogs;

namespace ObriNo.UI.Modules.Events
{
    /// <summary>
    /// The settings panel of an open event: its details, web publishing, kart and timing choices and
    /// officials, saved back with the event update call; its buttons print the event's reports
    /// through the print options flyout and open the event's flyouts.
    /// </summary>
    public class EventInfoViewModel : ScreenEx, IDisposable
    {
        private readonly ITimingServiceClient _timingServiceClient;
        private readonly IMessenger _messenger;
        private readonly IDialog _dialog;
        private readonly ITimingSettings _timingSettings;
        private readonly IDispatcherScheduler _dispatcherScheduler;
        private readonly IPrintOptionsFlyoutViewModel _printOptionsFlyout;
        private readonly IUploadResultFlyoutViewModel _uploadResultFlyout;
        private readonly IAddClassFlyoutViewModel _addClassFlyout;
        private readonly IEditClassFlyoutViewModel _editClassFlyout;
        private readonly ISetRaceNumbersViewModel _setRaceNumbersFlyout;
        private readonly IAdjustSessionStartTimesViewModel _adjustSessionStartTimesFlyout;
        private readonly IAdjustSessionDurationsViewModel _adjustSessionDurationsFlyout;
        private readonly IImportCompetitorsFlyoutViewModel _importCompetitorsFlyout;
        private readonly IExportFiaIrkResultFlyoutViewModel _exportFiaIkrResultFlyout;
        /// <summary>
        /// The nine flyouts this panel opens; OnActivate registers them with the shell as a group
        /// and OnDeactivate unregisters them.
        /// </summary>
        private readonly List<IFlyoutBaseViewModel> _flyoutViewModels;
        /// <summary>
        /// Replaced on each Initialize and released in Dispose.
        /// </summary>
        private IDisposable _eventUpdatedSubscription;
        /// <summary>
        /// The event as last fetched, or as last pushed by an EventUpdated message. It is null
        /// until Initialize succeeds, and Save falls back to its values wherever a selection is
        /// null.
        /// </summary>
        private EventInfo _event;
        /// <summary>
        /// The header image name Save sends back. It starts as the event's value and is replaced
        /// only after AddHeaderImage uploads successfully.
        /// </summary>
        private string _headerImage;
        /// <summary>
        /// Same as the header image, for the footer: taken from the event and replaced by
        /// AddFooterImage.
        /// </summary>
        private string _footerImage;
        private string _eventName;
        private DateTime _eventDate;
        private DateTime _eventEndDate;
        private SelectionItem<PromoterListInfo> _selectedPromoter;
        private SelectionItem _selectedTrack;
        private bool _publishResults;
        private string _resultsEventCode;
        private bool _showInList;
        private bool _publishScheduledStartTimes;
        private bool _publishSessionRunningTime;
        private bool _publishNotifications;
        private string _eventResultSiteUrl;
        private string _ukartEventId;
        private bool _tkzSettings;
        private bool _competitorAssignmentPanel;
        private bool _kartAssignmentPanel;
        private bool _timingSourcePanel;
        private EnumItemViewModel<NumberDisplayMode> _selectedCompetitorAssignment;
        private EnumItemViewModel<KartAssignmentType> _selectedKartAssignmentType;
        private SelectionItem<bool> _selectedKartUsage;
        private EnumItemViewModel<EventCompetitorType> _selectedCompetitorType;
        private EnumItemViewModel<TimingSource> _selectedPrimaryTimingSource;
        private bool _teamEvent;
        private double _qualifyingSessionPercentageThreshold;
        private string _errorMessage;

        public EventInfoViewModel(
            ITimingServiceClient timingServiceClient,
            IMessenger messenger,
            IDialog dialog,
            ITimingSettings timingSettings,
            IDispatcherScheduler dispatcherScheduler,
            IPrintOptionsFlyoutViewModel printOptionsFlyout,
            IUploadResultFlyoutViewModel uploadResultFlyout,
            IAddClassFlyoutViewModel addClassFlyout,
            IEditClassFlyoutViewModel editClassFlyout,
            ISetRaceNumbersViewModel setRaceNumbersFlyout,
            IAdjustSessionStartTimesViewModel adjustSessionStartTimesFlyout,
            IAdjustSessionDurationsViewModel adjustSessionDurationsFlyout,
            IImportCompetitorsFlyoutViewModel importCompetitorsFlyout,
            IExportFiaIrkResultFlyoutViewModel exportFiaIkrResultFlyout)
        {
            _timingServiceClient = timingServiceClient;
            _messenger = messenger;
            _dialog = dialog;
            _timingSettings = timingSettings;
            _dispatcherScheduler = dispatcherScheduler;
            _printOptionsFlyout = printOptionsFlyout;
            _uploadResultFlyout = uploadResultFlyout;
            _addClassFlyout = addClassFlyout;
            _editClassFlyout = editClassFlyout;
            _setRaceNumbersFlyout = setRaceNumbersFlyout;
            _adjustSessionStartTimesFlyout = adjustSessionStartTimesFlyout;
            _adjustSessionDurationsFlyout = adjustSessionDurationsFlyout;
            _importCompetitorsFlyout = importCompetitorsFlyout;
            _exportFiaIkrResultFlyout = exportFiaIkrResultFlyout;
            // Kept as a list so that activation and deactivation can send one message per flyout
            // in the same order.
            _flyoutViewModels = new List<IFlyoutBaseViewModel>
            {
                _printOptionsFlyout, _uploadResultFlyout, _addClassFlyout, _editClassFlyout, _setRaceNumbersFlyout, _adjustSessionStartTimesFlyout,
                _adjustSessionDurationsFlyout, _importCompetitorsFlyout, _exportFiaIkrResultFlyout
            };
            DisplayName = "Event info";

            Promoters = new BindableCollection<SelectionItem<PromoterListInfo>>();
            Tracks = new BindableCollection<SelectionItem>();
            Classes = new BindableCollection<ChampionshipViewModel>();
            Officials = new BindableCollection<EventOfficialViewModel>();
            // Each value of the enum becomes one option through EnumItemViewModel.Create, in
            // Enum.GetValues order; the three collections below are built the same way.
            CompetitorAssignments = new BindableCollection<EnumItemViewModel<NumberDisplayMode>>(
                Enum.GetValues(typeof(NumberDisplayMode)).Cast<NumberDisplayMode>().Select(EnumItemViewModel.Create));
            KartAssignmentTypes = new BindableCollection<EnumItemViewModel<KartAssignmentType>>(
                Enum.GetValues(typeof(KartAssignmentType)).Cast<KartAssignmentType>().Select(EnumItemViewModel.Create));
            // Exactly two options, true and false, so the First lookup in Initialize always finds
            // a match for RetainKartAcrossSessions.
            KartUsages = new BindableCollection<SelectionItem<bool>>
            {
                new SelectionItem<bool> { Name = "Same kart for every session", Item = true },
                new SelectionItem<bool> { Name = "Kart assigned for each session", Item = false }
            };
            CompetitorTypes = new BindableCollection<EnumItemViewModel<EventCompetitorType>>(
                Enum.GetValues(typeof(EventCompetitorType)).Cast<EventCompetitorType>().Select(EnumItemViewModel.Create));
            PrimaryTimingSources = new BindableCollection<EnumItemViewModel<TimingSource>>(
                Enum.GetValues(typeof(TimingSource)).Cast<TimingSource>().Select(EnumItemViewModel.Create));
        }

        /// <summary>
        /// Set by Initialize; every service call and the message filters use it.
        /// </summary>
        public int EventId { get; private set; }

        public string EventName
        {
            get => _eventName;
            set
            {
                Set(ref _eventName, value);
                // CanSave depends on the name, so the Save guard is refreshed.
                NotifyOfPropertyChange(nameof(CanSave));
            }
        }

        public DateTime EventDate
        {
            get => _eventDate;
            set => Set(ref _eventDate, value);
        }

        public DateTime EventEndDate
        {
            get => _eventEndDate;
            set => Set(ref _eventEndDate, value);
        }

        public IObservableCollection<SelectionItem<PromoterListInfo>> Promoters { get; }

        /// <summary>
        /// The promoter brings the officials to choose from and the UKart address.
        /// </summary>
        public SelectionItem<PromoterListInfo> SelectedPromoter
        {
            get => _selectedPromoter;
            set
            {
                Set(ref _selectedPromoter, value);
                NotifyOfPropertyChange(nameof(CanSave));
                // UkartSettings, UkartEventUrl and OfficialsPanel all read the promoter, so each
                // is re-raised.
                NotifyOfPropertyChange(nameof(UkartSettings));
                NotifyOfPropertyChange(nameof(UkartEventUrl));
                NotifyOfPropertyChange(nameof(OfficialsPanel));
                // Every existing row is pointed at the new promoter's officials and roles. A null
                // promoter gives them null sources, so the officials choices follow the promoter
                // immediately.
                foreach (var official in Officials)
                {
                    official.OfficialsSource = value?.Item.Officials;
                    official.OfficialRolesSource = value?.Item.OfficialRoles;
                }
            }
        }

        public IObservableCollection<SelectionItem> Tracks { get; }

        public SelectionItem SelectedTrack
        {
            get => _selectedTrack;
            set
            {
                Set(ref _selectedTrack, value);
                NotifyOfPropertyChange(nameof(CanSave));
            }
        }

        public bool PublishResults
        {
            get => _publishResults;
            set => Set(ref _publishResults, value);
        }

        public string ResultsEventCode
        {
            get => _resultsEventCode;
            set => Set(ref _resultsEventCode, value);
        }

        public bool ShowInList
        {
            get => _showInList;
            set => Set(ref _showInList, value);
        }

        public bool PublishScheduledStartTimes
        {
            get => _publishScheduledStartTimes;
            set => Set(ref _publishScheduledStartTimes, value);
        }

        public bool PublishSessionRunningTime
        {
            get => _publishSessionRunningTime;
            set => Set(ref _publishSessionRunningTime, value);
        }

        public bool PublishNotifications
        {
            get => _publishNotifications;
            set => Set(ref _publishNotifications, value);
        }

        /// <summary>
        /// The public address of the event's results, empty until they can be published.
        /// </summary>
        public string EventResultSiteUrl
        {
            get => _eventResultSiteUrl;
            set => Set(ref _eventResultSiteUrl, value);
        }

        /// <summary>
        /// Shown when the promoter forwards results to UKart.
        /// </summary>
        public bool UkartSettings => !string.IsNullOrWhiteSpace(SelectedPromoter?.Item.UkartUrl);

        public string UkartEventId
        {
            get => _ukartEventId;
            set
            {
                Set(ref _ukartEventId, value);
                // The URL is built from this id, so it is refreshed with it.
                NotifyOfPropertyChange(nameof(UkartEventUrl));
            }
        }

        /// <summary>
        /// The address the results are forwarded to: the promoter's UKart address with the event
        /// id appended, as the service sends them.
        /// </summary>
        public string UkartEventUrl => UkartSettings && !string.IsNullOrWhiteSpace(UkartEventId)
            ? SelectedPromoter.Item.UkartUrl + "&eventId=" + UkartEventId
            : string.Empty;

        /// <summary>
        /// Shown when a TKZ bucket is set up, as on the general settings page.
        /// </summary>
        public bool TkzSettings
        {
            get => _tkzSettings;
            set => Set(ref _tkzSettings, value);
        }

        public string TkzSecret
        {
            // This setting has no field of its own here: it reads and writes the shared timing
            // settings object, so a change is not saved with the event by Save.
            get => _timingSettings.TkzSecret;
            set
            {
                _timingSettings.TkzSecret = value;
                // Set is not usable without a backing field, so the change is raised by hand.
                NotifyOfPropertyChange(nameof(TkzSecret));
            }
        }

        public bool CompetitorAssignmentPanel
        {
            get => _competitorAssignmentPanel;
            set => Set(ref _competitorAssignmentPanel, value);
        }

        /// <summary>
        /// Which number identifies the competitors.
        /// </summary>
        public IObservableCollection<EnumItemViewModel<NumberDisplayMode>> CompetitorAssignments { get; }

        public EnumItemViewModel<NumberDisplayMode> SelectedCompetitorAssignment
        {
            get => _selectedCompetitorAssignment;
            set => Set(ref _selectedCompetitorAssignment, value);
        }

        public bool KartAssignmentPanel
        {
            get => _kartAssignmentPanel;
            set => Set(ref _kartAssignmentPanel, value);
        }

        public IObservableCollection<EnumItemViewModel<KartAssignmentType>> KartAssignmentTypes { get; }

        public EnumItemViewModel<KartAssignmentType> SelectedKartAssignmentType
        {
            get => _selectedKartAssignmentType;
            set => Set(ref _selectedKartAssignmentType, value);
        }

        /// <summary>
        /// Whether a competitor keeps the kart across sessions.
        /// </summary>
        public IObservableCollection<SelectionItem<bool>> KartUsages { get; }

        public SelectionItem<bool> SelectedKartUsage
        {
            get => _selectedKartUsage;
            set => Set(ref _selectedKartUsage, value);
        }

        public IObservableCollection<EnumItemViewModel<EventCompetitorType>> CompetitorTypes { get; }

        public EnumItemViewModel<EventCompetitorType> SelectedCompetitorType
        {
            get => _selectedCompetitorType;
            set => Set(ref _selectedCompetitorType, value);
        }

        public bool TimingSourcePanel
        {
            get => _timingSourcePanel;
            set => Set(ref _timingSourcePanel, value);
        }

        public IObservableCollection<EnumItemViewModel<TimingSource>> PrimaryTimingSources { get; }

        public EnumItemViewModel<TimingSource> SelectedPrimaryTimingSource
        {
            get => _selectedPrimaryTimingSource;
            set => Set(ref _selectedPrimaryTimingSource, value);
        }

        public bool TeamEvent
        {
            get => _teamEvent;
            set => Set(ref _teamEvent, value);
        }

        /// <summary>
        /// Passed unchanged to UpdateEvent; this panel applies no range check.
        /// </summary>
        public double QualifyingSessionPercentageThreshold
        {
            get => _qualifyingSessionPercentageThreshold;
            set => Set(ref _qualifyingSessionPercentageThreshold, value);
        }

        /// <summary>
        /// Shown when the promoter has officials to choose from.
        /// </summary>
        public bool OfficialsPanel => SelectedPromoter?.Item.Officials?.Any() == true;

        /// <summary>
        /// One row per official of the event and a last empty row; choosing in the empty row adds
        /// another. Rows left on the placeholder are not saved.
        /// </summary>
        public IObservableCollection<EventOfficialViewModel> Officials { get; }

        public IObservableCollection<ChampionshipViewModel> Classes { get; }

        public string ErrorMessage
        {
            get => _errorMessage;
            set => Set(ref _errorMessage, value);
        }

        /// <summary>
        /// Guards Save, whose call dereferences _event, SelectedPromoter and SelectedTrack. It is
        /// re-raised when the name, promoter or track changes and at the end of a successful
        /// Initialize.
        /// </summary>
        public bool CanSave => _event != null && !string.IsNullOrWhiteSpace(EventName) && SelectedPromoter != null && SelectedTrack != null;

        public async Task Initialize(int eventId)
        {
            EventId = eventId;
            ErrorMessage = null;
            // Cleared first, so that the class and upload actions stay off during the load; if the
            // load fails or the event is not found, it stays null.
            _event = null;

            // The classes are kept in step with the event, which changes when classes are added,
            // and with its championship, which a class's edit can switch.
            _eventUpdatedSubscription?.Dispose();
            // Set up before the event is fetched. Championship-changed messages become null, which
            // the handler reads as keep the current event and only reload the classes. ObserveOn
            // moves the work to the dispatcher, because LoadClasses changes a bound collection.
            _eventUpdatedSubscription = _timingServiceClient.EventUpdated
                .Where(m => m.EventId == EventId)
                .Select(m => m.NewEventInfo)
                .Merge(_timingServiceClient.ChampionshipChanged.Where(m => m.EventId == EventId).Select(m => (EventInfo)null))
                .ObserveOn(_dispatcherScheduler)
                .Subscribe(async newEventInfo =>
                {
                    // A pushed event replaces the stored one; null, from a championship change,
                    // keeps it.
                    _event = newEventInfo ?? _event;
                    try
                    {
                        // The handler is an async lambda run as async void, so an exception
                        // leaving it would be raised on the dispatcher rather than reach a caller.
                        // Reload failures are dropped and the old rows stay.
                        await LoadClasses();
                    }
                    catch (Exception)
                    {
                    }
                });

            try
            {
                // Promoters and tracks are loaded before the event so that the selections below
                // can be found by id. If either call fails, its list keeps its earlier contents.
                await LoadPromoters();
                await LoadTracks();

                var response = await _timingServiceClient.FindEvent(eventId);
                if (!response.Success || response.Event == null)
                {
                    // A successful response with no event is reported as not found, for example
                    // "Event 152 not found"; a failed one shows the service's error. Returning
                    // here skips the CanSave refresh at the end.
                    ErrorMessage = response.Success ? $"Event {eventId} not found" : response.Error;
                    return;
                }

                var e = response.Event;
                EventName = e.Name;
                EventDate = e.EventDate;
                EventEndDate = e.EventEndDate;
                // The track is matched by id; a track missing from the list leaves the selection
                // null and Save disabled.
                SelectedTrack = Tracks.FirstOrDefault(t => t.Id == e.TrackId);
                PublishResults = e.PublishLiveResults;
                ResultsEventCode = e.ResultsEventCode;
                ShowInList = e.ShowInWebsiteEventList;
                PublishScheduledStartTimes = e.PublishScheduledStartTimes;
                PublishSessionRunningTime = e.PublishSessionRunningTime;
                PublishNotifications = e.PublishNotifications;
                EventResultSiteUrl = e.PublicResultsUrl;
                UkartEventId = e.UkartEventId;
                // The TKZ section is shown only when a bucket name is configured in the timing
                // settings.
                TkzSettings = !string.IsNullOrWhiteSpace(_timingSettings.TkzBucketName);
                // TkzSecret has no field to raise a change from, so its binding is refreshed by
                // hand to pick up the current setting.
                NotifyOfPropertyChange(nameof(TkzSecret));
                // These lookups leave a selection null when the event's value has no option; Save
                // then sends the event's own value instead.
                SelectedCompetitorAssignment = CompetitorAssignments.FirstOrDefault(x => x.Item == e.NumberDisplayMode);
                SelectedKartAssignmentType = KartAssignmentTypes.FirstOrDefault(x => x.Item == e.KartAssignmentType);
                SelectedKartUsage = KartUsages.First(x => x.Item == e.RetainKartAcrossSessions);
                SelectedCompetitorType = CompetitorTypes.FirstOrDefault(x => x.Item == e.CompetitorType);
                SelectedPrimaryTimingSource = PrimaryTimingSources.FirstOrDefault(x => x.Item == e.PrimaryTimingSource);
                // The competitor-number choice is shown when the event has karts or uses a
                // transponder map; kart assignment is shown only when it has karts.
                CompetitorAssignmentPanel = e.HasKarts || e.UseTransponderMap;
                KartAssignmentPanel = e.HasKarts;
                TimingSourcePanel = true;
                TeamEvent = e.IsTeamEvent;
                QualifyingSessionPercentageThreshold = e.QualifyingSessionPercentageThreshold;
                // The image names are kept out of the bindings and sent back unchanged by Save
                // unless AddHeaderImage or AddFooterImage replaces them.
                _headerImage = e.EventReportImageFullName;
                _footerImage = e.EventReportFooterImage;

                // Cleared before the promoter is set. That gives the promoter setter no rows to
                // re-source, and the new rows read the new promoter's officials when they are
                // created in AddOfficialRow.
                Officials.Clear();
                SelectedPromoter = Promoters.FirstOrDefault(p => p.Id == e.PromoterId);
                // A null officials array is treated as having no officials.
                foreach (var official in e.EventOfficials ?? new EventOfficialInfo[0])
                {
                    AddOfficialRow(official);
                }

                // Every list ends with one empty row, which grows the list when it is filled.
                AddOfficialRow(null);

                // Set only after the fields above are filled, which enables Save and the class
                // actions. If LoadClasses then throws, the catch shows the message but _event
                // stays set.
                _event = e;
                await LoadClasses();
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }

            // Reached after success or after a caught exception, but not after the not-found
            // return.
            NotifyOfPropertyChange(nameof(CanSave));
        }

        private async Task LoadPromoters()
        {
            var response = await _timingServiceClient.GetPromoters();
            if (response.Success)
            {
                Promoters.Clear();
                // The full promoter info is kept in Item, because the officials, roles and UKart
                // address are read from it.
                Promoters.AddRange(response.Promoters.Select(p => new SelectionItem<PromoterListInfo> { Id = p.PromoterId, Name = p.Name, Item = p }));
            }
        }

        private async Task LoadTracks()
        {
            var response = await _timingServiceClient.GetTracks(false);
            if (response.Success)
            {
                Tracks.Clear();
                Tracks.AddRange(response.Tracks.Select(t => new SelectionItem { Id = t.TrackId, Name = t.Name, Code = t.Code }));
            }
        }

        private async Task LoadClasses()
        {
            var champs = await _timingServiceClient.GetEventChampionships(EventId);
            if (champs.Success)
            {
                // Cleared only after a successful response; on failure the previous rows stay.
                Classes.Clear();
                // IsTeamEvent copies the panel's current TeamEvent rather than a value of the
                // championship, so rows show the value as it was at the last reload.
                Classes.AddRange(champs.Championships.Select(c => new ChampionshipViewModel
                {
                    Championship = c,
                    ChampionshipId = c.ChampionshipId,
                    ChampionshipName = c.ChampionshipName,
                    RaceClass = c.RaceClass,
                    ClassName = c.RaceClass.Name,
                    SubClasses = c.SubClasses,
                    AllowPersonalTx = c.RaceClass.AllowPersonalTransponders,
                    IsOwnerDriver = c.RaceClass.IsOwnerDriver,
                    IsTeamEvent = TeamEvent,
                    MembersOnly = c.MembersOnly,
                    Groups = c.Groups,
                    NumberBgColour = c.DerrivedNumberBgColour,
                    NumberFgColour = c.DerrivedNumberFgColour,
                    HasBonusPoints = c.HasBonusPoints,
                }));
            }
        }

        /// <summary>
        /// Adds a row showing the event's official, or an empty row for null.
        /// </summary>
        private void AddOfficialRow(EventOfficialInfo official)
        {
            // New rows carry EventOfficialId 0. Rows for existing officials keep their id so that
            // Save sends it back with them.
            var row = new EventOfficialViewModel
            {
                EventOfficialId = official?.EventOfficialId ?? 0,
                OfficialsSource = SelectedPromoter?.Item.Officials,
                OfficialRolesSource = SelectedPromoter?.Item.OfficialRoles
            };
            if (official != null)
            {
                // row.Officials and row.OfficialRoles are read after the sources are set. A saved
                // official or role that is missing from the promoter's lists leaves that selection
                // null, and the Save filter then drops the row.
                row.SelectedOfficial = row.Officials.FirstOrDefault(o => o.OffialId == official.OfficialId);
                row.SelectedOfficialRole = row.OfficialRoles.FirstOrDefault(r => r.RoleId == official.RoleId);
            }

            // Adds a new empty row only when this row is the last one and both an official and a
            // role with positive ids are chosen. For example, with two filled rows and the empty
            // third, choosing an official in the third adds nothing; choosing its role then adds a
            // fourth row. Edits to earlier rows never add rows.
            row.OfficialChanged = () =>
            {
                if (ReferenceEquals(row, Officials.LastOrDefault()) && row.SelectedOfficial?.OffialId > 0 && row.SelectedOfficialRole?.RoleId > 0)
                {
                    AddOfficialRow(null);
                }
            };
            Officials.Add(row);
        }

        public async Task Save()
        {
            ErrorMessage = null;
            try
            {
                // Only rows with both an official id and a role id above 0 are sent, so the
                // trailing empty row and any half-filled rows are dropped.
                var officials = Officials
                    .Where(o => o.SelectedOfficial?.OffialId > 0 && o.SelectedOfficialRole?.RoleId > 0)
                    .Select(o => new EventOfficialInfo { EventOfficialId = o.EventOfficialId, OfficialId = o.SelectedOfficial.OffialId, RoleId = o.SelectedOfficialRole.RoleId })
                    .ToArray();

                // Each null selection falls back to the stored event's value, and
                // UseTransponderMap is not editable here, so it is sent as loaded. The call needs
                // _event, SelectedPromoter and SelectedTrack, which is what CanSave checks.
                var response = await _timingServiceClient.UpdateEvent(EventId, EventName, EventDate, EventEndDate, SelectedPromoter.Id, SelectedTrack.Id, TeamEvent,
                    PublishResults, ResultsEventCode, SelectedKartAssignmentType?.Item ?? _event.KartAssignmentType,
                    SelectedKartUsage?.Item ?? _event.RetainKartAcrossSessions, _event.UseTransponderMap, officials, _headerImage, _footerImage, ShowInList,
                    SelectedCompetitorType?.Item ?? _event.CompetitorType, SelectedPrimaryTimingSource?.Item ?? _event.PrimaryTimingSource,
                    SelectedCompetitorAssignment?.Item ?? _event.NumberDisplayMode, UkartEventId, PublishScheduledStartTimes,
                    QualifyingSessionPercentageThreshold, PublishNotifications, PublishSessionRunningTime);
                if (!response.Success)
                {
                    // On failure the panel keeps the edited values, so Save can be retried.
                    ErrorMessage = response.Error;
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
        }

        public async Task AddHeaderImage()
        {
            // A null result, after a cancel or a failure, keeps the previous image name.
            _headerImage = await AddReportImage() ?? _headerImage;
        }

        public async Task AddFooterImage()
        {
            _footerImage = await AddReportImage() ?? _footerImage;
        }

        /// <summary>
        /// Sends the chosen image to the service under its bare file name, which the event then
        /// names on save; null when nothing was added.
        /// </summary>
        private async Task<string> AddReportImage()
        {
            try
            {
                // One existing gif, jpg or png file.
                var dialog = new Microsoft.Win32.OpenFileDialog
                {
                    CheckFileExists = true,
                    Filter = "Images|*.gif;*.jpg;*.png",
                    Multiselect = false
                };

                if (dialog.ShowDialog() == true)
                {
                    // Only the bare name is sent and stored; the local folder is not kept.
                    var fileName = Path.GetFileName(dialog.FileName);
                    // The whole file is read into memory and uploaded in one call.
                    var response = await _timingServiceClient.AddReportImage(fileName, File.ReadAllBytes(dialog.FileName));
                    if (response.Success)
                    {
                        return fileName;
                    }

                    // Failure is shown, and the method goes on to return null.
                    ErrorMessage = response.Error;
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }

            return null;
        }

        /// <summary>
        /// The code the service gives the results of a new event: its id.
        /// </summary>
        public void GenerateResultsEventCode()
        {
            // Overwrites any code already typed; for example, event 152 gets the code "152".
            ResultsEventCode = EventId.ToString();
        }

        public void CopyResultUrl()
        {
            // Does nothing while the address is empty.
            if (!string.IsNullOrWhiteSpace(EventResultSiteUrl))
            {
                System.Windows.Clipboard.SetText(EventResultSiteUrl);
            }
        }

        public async Task PrintCompetitors()
        {
            // The class choices come from the loaded class rows, so they reflect the last
            // LoadClasses.
            var options = new CompetitorListPrintOptionsViewModel(Classes.Select(c => c.RaceClass));

            // Same call as PrintHireTransponders, except that this one passes false for the
            // argument it sets to true.
            await _printOptionsFlyout.Show("Competitors", ReportTypeInfo.Unspecified, true, options, async (pdf, copies) =>
                await _timingServiceClient.Reports.PrintCompetitorList(EventId, options.Classes.Where(c => c.Selected).Select(c => c.Id).ToArray(), options.PrintOnlyNovices, options.PrintOnlyUnassignedTransponders, options.PrintMembersOnly, false, pdf, copies));
        }

        public async Task PrintHeatGrids()
        {
            // The default grid format comes from the event, or is the enum's default value when
            // the event is not loaded.
            var options = new HeatGridsPrintOptionsViewModel(EventId, _timingServiceClient, 0, _event?.DefaultGridReportFormat ?? default(GridReportFormat));

            await _printOptionsFlyout.Show("Heat Grids", ReportTypeInfo.HeatGrids, true, options, async (pdf, copies) =>
            {
                if (!options.PrintFullGrids)
                {
                    // Without full grids, the heat grids report is asked for once, for the chosen
                    // group, with the options' all-heats choice.
                    return await _timingServiceClient.Reports.PrintHeatGrids(EventId, options.GroupId, null, pdf, copies, options.PrintAllHeats, true);
                }

                // Full grids are the grid reports of the heats, of the chosen class or of all.
                var sessions = await _timingServiceClient.GetEventSessionList(EventId);
                // Heats are race sessions with type code "H". When a group is chosen, only
                // sessions whose GroupIds contain it are kept: with group 7, a heat with groups
                // [7, 8] is kept, one with [8] is dropped, and one with null groups is dropped.
                var heatIds = sessions.Sessions
                    .Where(s => s.Type == SessionListTypeInfo.Race && s.SessionTypeCode == "H"
                                && (!options.GroupId.HasValue || s.GroupIds != null && s.GroupIds.Contains(options.GroupId.Value)))
                    .Select(s => s.Id)
                    .ToArray();
                // When no heats match, an empty id array is sent.
                return await _timingServiceClient.Reports.PrintGrid(heatIds, options.SelectedGridFormat.Item, pdf, copies);
            });
        }

        public async Task PrintResults()
        {
            // IsRun is passed as the first session predicate and s => false as the second, whereas
            // the bumper and notification reports pass IsRun for both.
            var options = new SessionResultPrintOptionsViewModel(EventId, _timingServiceClient, IsRun, s => false);

            await _printOptionsFlyout.Show("Result", ReportTypeInfo.ResultReports, true, options, async (pdf, copies) =>
                await _timingServiceClient.Reports.PrintResult(SelectedSessionIds(options), pdf, copies, false, false, null, null));
        }

        public async Task PrintCompetitorResults()
        {
            var options = new CompetitorResultsPrintOptionsViewModel(EventId, _timingServiceClient, Classes);

            await _printOptionsFlyout.Show("Competitor Result", ReportTypeInfo.None, true, options, async (pdf, copies) =>
            {
                // The competitors are fetched at print time for the chosen championship, then
                // narrowed by the options' selection.
                var competitors = await _timingServiceClient.GetEventCompetitors(EventId, options.SelectedChampionship.ChampionshipId);
                var sessionIds = options.Sessions.Where(s => s.Selected).Select(s => s.Id).ToArray();
                return await _timingServiceClient.Reports.PrintCompetitorResult(EventId, options.SelectedCompetitors(competitors.Competitors), sessionIds,
                    options.HideSectorTimes, options.SelectedSortOrder, pdf, copies);
            });
        }

        public async Task PrintEventBestLaps()
        {
            // The owner-driver flag is true when any loaded class row is owner-driver.
            var options = new PrintEventBestLaptimesOptionsViewModel(_timingServiceClient, EventId, Classes.Any(c => c.IsOwnerDriver));

            await _printOptionsFlyout.Show("Best Laptimes", ReportTypeInfo.None, true, options, async (pdf, copies) =>
                await _timingServiceClient.Reports.PrintEventBestLaptimes(EventId, options.RestrictToOfficialSessionsOnly, options.MaxToPrintPerClass, pdf, copies));
        }

        /// <summary>
        /// The competitor list of the event narrowed to hired transponders.
        /// </summary>
        public async Task PrintHireTransponders()
        {
            var options = new CompetitorListPrintOptionsViewModel(Classes.Select(c => c.RaceClass));

            await _printOptionsFlyout.Show("Hired transponders", ReportTypeInfo.Unspecified, true, options, async (pdf, copies) =>
                await _timingServiceClient.Reports.PrintCompetitorList(EventId, options.Classes.Where(c => c.Selected).Select(c => c.Id).ToArray(), options.PrintOnlyNovices, options.PrintOnlyUnassignedTransponders, options.PrintMembersOnly, true, pdf, copies));
        }

        public async Task PrintTrophies()
        {
            var options = new TrpohyReportOptionsViewModel(_timingServiceClient, EventId);

            // One map per class option, carrying that championship's number of trophies.
            await _printOptionsFlyout.Show("Trophies", ReportTypeInfo.None, true, options, async (pdf, copies) =>
                await _timingServiceClient.Reports.PrintTrophyReport(EventId, options.BestLapTrophy,
                    options.ClassOptions.Select(c => new TrophyReportClassMap { ChampionshipId = c.ChampionshipId, Trophies = c.NumberOfTrophies }).ToArray(), pdf, copies));
        }

        public async Task PrintBumperNonCompliance()
        {
            var options = new SessionResultPrintOptionsViewModel(EventId, _timingServiceClient, IsRun, IsRun);

            await _printOptionsFlyout.Show("Bumper Non-Compliance", ReportTypeInfo.None, true, options, async (pdf, copies) =>
                await _timingServiceClient.Reports.PrintBumperNonComplianceReport(SelectedSessionIds(options), pdf, copies));
        }

        public async Task PrintEventSchedule()
        {
            // These reports have no options object; the callback takes only the pdf flag and copy
            // count.
            await _printOptionsFlyout.Show("Event Schedule", ReportTypeInfo.None, true, null, async (pdf, copies) =>
                await _timingServiceClient.Reports.PrintEventSchedule(EventId, pdf, copies));
        }

        public async Task PrintEventPenalties()
        {
            await _printOptionsFlyout.Show("Penalties", ReportTypeInfo.None, true, null, async (pdf, copies) =>
                await _timingServiceClient.Reports.PrintEventPenalties(EventId, pdf, copies));
        }

        public async Task PrintEventNotifications()
        {
            var options = new SessionResultPrintOptionsViewModel(EventId, _timingServiceClient, IsRun, IsRun);

            await _printOptionsFlyout.Show("Notifications", ReportTypeInfo.None, true, options, async (pdf, copies) =>
                await _timingServiceClient.Reports.PrintNotificationsReport(EventId, SelectedSessionIds(options), pdf, copies));
        }

        /// <summary>
        /// Only sessions that have been run have results, penalties and notices to print.
        /// </summary>
        private static bool IsRun(SessionListInfo session) => session.Status != SessionListStatusInfo.NotStarted;

        /// <summary>
        /// Shared by the result, bumper and notification reports: the ids of the sessions ticked in
        /// the options.
        /// </summary>
        private static int[] SelectedSessionIds(SessionResultPrintOptionsViewModel options)
        {
            return options.Sessions.Where(s => s.Selected).Select(s => s.Id).ToArray();
        }

        public async Task AddClass()
        {
            // The class flyouts need the loaded event, so the button does nothing until Initialize
            // has succeeded.
            if (_event != null)
            {
                await _addClassFlyout.Show(_event);
            }
        }

        public async Task EditClass(ChampionshipViewModel championship)
        {
            if (_event != null)
            {
                // The flyout gets both the row's championship and its groups.
                await _editClassFlyout.Show(_event, championship.Championship, championship.Groups);
            }
        }

        public async Task SetSessionStartTimes()
        {
            // These flyouts need only the event id, so they open even while _event is null.
            await _adjustSessionStartTimesFlyout.Show(EventId);
        }

        public async Task SetSessionDurations()
        {
            await _adjustSessionDurationsFlyout.Show(EventId);
        }

        public async Task SetRaceNumbers()
        {
            await _setRaceNumbersFlyout.Show(EventId);
        }

        public async Task UploadResults()
        {
            if (_event != null)
            {
                // The publish flag and last upload time come from the stored event, while the
                // date, name, results code and list flag come from the panel, so unsaved edits are
                // what the flyout sees.
                await _uploadResultFlyout.Show(EventId, EventDate, EventName, ResultsEventCode, _event.ResultPublishEnabled, _event.LastWebUpload, ShowInList);
            }
        }

        /// <summary>
        /// The export is opened where the service wrote it.
        /// </summary>
        public async Task ExportCsvResults()
        {
            try
            {
                var response = await _timingServiceClient.ExportCsvResults(EventId);
                if (!response.Success)
                {
                    ErrorMessage = response.Error;
                    return;
                }

                // Opening it is best effort; the export is done either way.
                try
                {
                    // UseShellExecute opens the file with the application associated with its
                    // type.
                    if (!string.IsNullOrWhiteSpace(response.FilePath))
                        Process.Start(new ProcessStartInfo(response.FilePath) { UseShellExecute = true });
                }
                catch { }
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
        }

        public async Task ExportFiaIkrResults()
        {
            await _exportFiaIkrResultFlyout.Show(EventId);
        }

        public async Task CompleteEvent()
        {
            try
            {
                var settings = new MetroDialogSettings
                {
                    AffirmativeButtonText = "Yes",
                    NegativeButtonText = "No"
                };

                // Answering no, or dismissing the dialog, does nothing.
                var res = await _dialog.ShowMessageAsync("Complete event", "Complete event and send result emails?", MessageDialogStyle.AffirmativeAndNegative, settings);
                if (res == MessageDialogResult.Affirmative)
                {
                    var response = await _timingServiceClient.CompleteEvent(EventId, false);
                    if (!response.Success)
                    {
                        ErrorMessage = response.Error;
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
        }

        public async Task ImportCompetitors()
        {
            // The import gets the championships of the current class rows.
            await _importCompetitorsFlyout.Show(EventId, Classes.Select(c => c.Championship).ToList());
        }

        /// <summary>
        /// The service builds the export and sends its bytes; they are saved where the user picks.
        /// </summary>
        public async Task SaveTkzExportFile()
        {
            try
            {
                var response = await _timingServiceClient.SaveTkzExportFile(EventId);
                // A success with no file data is treated as a failure and shows the response's
                // error.
                if (!response.Success || response.FileData == null)
                {
                    ErrorMessage = response.Error;
                    return;
                }

                // The suggested name is the event id with ".json.gz"; for example, event 152 gives
                // "152.json.gz".
                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    FileName = EventId + ".json.gz",
                    Filter = "TKZ export|*.gz"
                };

                if (dialog.ShowDialog() == true)
                {
                    // The bytes are written as received; cancelling the dialog discards them.
                    File.WriteAllBytes(dialog.FileName, response.FileData);
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
        }

        /// <summary>
        /// The flyouts this panel opens are shown by the shell while it is active.
        /// </summary>
        protected override void OnActivate()
        {
            // The flyouts are registered before the base activation runs.
            _flyoutViewModels.ForEach(vm => _messenger.Send(new RegisterFlyout { FlyoutViewModel = vm }));

            base.OnActivate();
        }

        protected override void OnDeactivate(bool close)
        {
            // Unregistered on every deactivation, whether or not the screen is closing.
            _flyoutViewModels.ForEach(vm => _messenger.Send(new UnregisterFlyout { FlyoutViewModel = vm }));

            base.OnDeactivate(close);
        }

        public void Dispose()
        {
            // Only the subscription is released here; the flyouts are not disposed.
            _eventUpdatedSubscription?.Dispose();
            _eventUpdatedSubscription = null;
        }
    }
}
