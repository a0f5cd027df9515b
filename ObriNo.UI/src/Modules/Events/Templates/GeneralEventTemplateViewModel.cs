/*
 * Backs a one-page view for building a new event from a template and an optional external booking.
 * Initialize asks GeneralEventImportService for settings, then fills tracks, per-class selection
 * rows and competitor groups, and switches panels on or off from those settings. Each class row is
 * a RaceClassSelectionViewModel that calls back into this view model when its class or
 * championship changes, so the panel flags are worked out again. CreateSessions reads the user's
 * choices back into service types and calls CreateEvent, so Initialize must have finished first.
 * CompetitorGroupViewModel holds one group and whether it is passed on.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Client.Services.Import;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Dto.Import;

using MahApps.Metro.Controls.Dialogs;
using RaceManagement.Core;

namespace ObriNo.UI.Modules.Events.Templates
{
    using ObriNoService.Contracts.Dto.Template;
    using Caliburn.Micro;

    public class GeneralEventTemplateViewModel : NotifyObject, ITemplateViewModel
    {
        private readonly ITimingServiceClient _timingServiceClient;
        /// <summary>
        /// Created in the constructor from the same timing client and logger, and used for both the
        /// Initialize and the CreateEvent call.
        /// </summary>
        private readonly GeneralEventImportService _generalEventImportService;

        /// <summary>
        /// These three are filled by Initialize and passed back to CreateEvent unchanged; the user
        /// cannot edit them here.
        /// </summary>
        private ImportEventDetailsInfo _booking;
        private EventTemplateArgs _template;
        private int? _champRoundNumber;
        private bool _importDrivers;
        private bool _isChampEvent;
        private int _numberOfCompetitors;
        private TrackInfo _selectedTrack;

        private string _eventName;

        private bool _showChamp;
        private bool _showChampsPanel;
        private bool _showGroup;
        private bool _showLoadingEvent;
        private bool _showNamePanel;
        private bool _showNumberOfCompetitorsPanel;
        private bool _showRaceClassesPanel;
        private bool _showSubClass;
        private bool _showTracksPanel;
        /// <summary>
        /// Set only in Initialize, and true only when the settings carry a booking.
        /// </summary>
        private bool _showClassInfo;
        private bool _showCompetitorGroupsPanel;

        public GeneralEventTemplateViewModel(ITimingServiceClient timingServiceClient,
                                             ITimingSettings timingSettings,
                                             ILogger logger)
        {
            _timingServiceClient = timingServiceClient;
            _generalEventImportService = new GeneralEventImportService(timingServiceClient, logger);

            Tracks = new BindableCollection<TrackInfo>();
            ClassSettings = new BindableCollection<RaceClassSelectionViewModel>();
            CompetitorGroups = new BindableCollection<CompetitorGroupViewModel>();
        }

        public IObservableCollection<TrackInfo> Tracks { get; }
        public TrackInfo SelectedTrack
        {
            get { return _selectedTrack; }
            set
            {
                // Tracks are chosen in Initialize by matching TrackId; a null here keeps
                // CanGoForward false.
                Set(ref _selectedTrack, value);
            }
        }

        public IObservableCollection<RaceClassSelectionViewModel> ClassSettings { get; }

        public IObservableCollection<CompetitorGroupViewModel> CompetitorGroups { get; }

        public bool ShowGroup
        {
            get { return _showGroup; }
            set
            {
                Set(ref _showGroup, value);
            }
        }

        public bool ShowClassInfo
        {
            get { return _showClassInfo; }
            set
            {
                Set(ref _showClassInfo, value);
            }
        }

        public bool ShowChamp
        {
            get { return _showChamp; }
            set
            {
                Set(ref _showChamp, value);
            }
        }


        public bool ShowSubClass
        {
            get { return _showSubClass; }
            set
            {
                Set(ref _showSubClass, value);
            }
        }
        

        public int? ChampRoundNumber
        {
            get { return _champRoundNumber; }
            set
            {
                Set(ref _champRoundNumber, value);
            }
        }

        public bool IsChampEvent
        {
            get { return _isChampEvent; }
            set
            {
                Set(ref _isChampEvent, value);
            }
        }


        public bool ShowChampsPanel
        {
            get { return _showChampsPanel; }
            set
            {
                Set(ref _showChampsPanel, value);
            }
        }


        public bool ShowNamePanel
        {
            get { return _showNamePanel; }
            set
            {
                Set(ref _showNamePanel, value);
            }
        }

        public string EventName
        {
            get { return _eventName; }
            set
            {
                Set(ref _eventName, value);
            }
        }

        public bool ShowTracksPanel
        {
            get { return _showTracksPanel; }
            set
            {
                Set(ref _showTracksPanel, value);
            }
        }

        public bool ShowNumberOfCompetitorsPanel
        {
            get { return _showNumberOfCompetitorsPanel; }
            set
            {
                Set(ref _showNumberOfCompetitorsPanel, value);
            }
        }

        public bool ShowRaceClassesPanel
        {
            get { return _showRaceClassesPanel; }
            set
            {
                Set(ref _showRaceClassesPanel, value);
            }
        }

        public int NumberOfCompetitors
        {
            get { return _numberOfCompetitors; }
            set
            {
                Set(ref _numberOfCompetitors, value);
            }
        }
        public bool ShowLoadingEvent
        {
            get { return _showLoadingEvent; }
            set
            {
                Set(ref _showLoadingEvent, value);
            }
        }

        public bool ShowCompetitorGroupsPanel
        {
            get { return _showCompetitorGroupsPanel; }
            set
            {
                Set(ref _showCompetitorGroupsPanel, value);
            }
        }

        #region IDataErrorInfo Members

        /// <summary>
        /// Validation lookup that checks EventName alone: a null, empty or whitespace name gives
        /// the message, and every other column or a valid name gives null.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                if (columnName == "EventName" && string.IsNullOrWhiteSpace(EventName))
                {
                    return "Please enter event name";
                }

                return null;
            }
        }

        #endregion

        public string Name
        {
            get { return "New event"; }
        }

        /// <summary>
        /// The loading flag is raised first and cleared in finally, so it drops even when the
        /// service call throws.
        /// </summary>
        public async Task Initialize(string externalEventBookingId, int? promoterId, DateTime externalEventDate, int templateId, string templateName, string template)
        {
            try
            {
                ShowLoadingEvent = true;

                var settings = await _generalEventImportService.Initialize(externalEventBookingId, promoterId, externalEventDate, templateId, templateName, template);

                // The booking, template and import flag are kept privately because CreateSessions
                // must send them back as they came.
                _booking = settings.Booking;
                _template = settings.Template;
                _importDrivers = settings.ImportDrivers;
                EventName = settings.EventName;
                ShowNamePanel = settings.ShowName;

                Tracks.Clear();
                Tracks.AddRange(settings.Tracks);

                // Each row gets the full class and championship lists plus two callbacks. The
                // closure over IsChampEvent reads the current property value on each call, not the
                // value held when the row was built.
                ReloadClassSettings(
                    settings.ClassSettings
                    .Select(cs =>
                            new RaceClassSelectionViewModel(
                                settings.Classes,
                                settings.Championships,
                                cs,
                                () => IsChampEvent,
                                () => OnClassSelectionChanged(settings)))
                    .ToArray());

                // NumberOfCompetitors is set here and again further down from the same settings
                // value, so both writes give the same result.
                NumberOfCompetitors = settings.NumberOfCompetitors;
                ShowSubClass = settings.ShowSubClass;
                IsChampEvent = settings.IsChampEvent;
                ShowRaceClassesPanel = settings.ShowRaceClassesPanel;
                ShowGroup = settings.ShowGroup;
                ShowClassInfo = settings.Booking != null;
                // FirstOrDefault leaves SelectedTrack null when no track has the settings'
                // TrackId.
                SelectedTrack = Tracks.FirstOrDefault(x => x.TrackId == settings.TrackId);

                ShowTracksPanel = settings.ShowTracksPanel;
                ShowNumberOfCompetitorsPanel = settings.ShowNumberOfCompetitorsPanel;
                NumberOfCompetitors = settings.NumberOfCompetitors;

                // The group list is only replaced when groups are shown; otherwise any earlier
                // groups stay in the collection, and CreateSessions still sends those marked Use.
                ShowCompetitorGroupsPanel = settings.ShowCompetitorGroups;
                if (settings.ShowCompetitorGroups)
                {
                    CompetitorGroups.Clear();
                    // Each group starts with Use set to true, so by default every group is sent to
                    // CreateEvent.
                    CompetitorGroups.AddRange(settings.CompetitorGroups.Select(g => new CompetitorGroupViewModel()
                    {
                        Code = g.Code,
                        Name = g.Name,
                        Use = true
                    }));
                }

                // Needed because row constructors assign their callback only after setting their
                // own selections, so no row has reported its initial state yet. This call works
                // out ShowChamp and ShowChampsPanel once all rows exist.
                OnClassSelectionChanged(settings);
                
            }
            catch (Exception e)
            {
                // The flyout shows Error after Initialize, and CanGoForward stays false while it
                // is set.
                Error = e.Message;
            }
            finally
            {
                ShowLoadingEvent = false;
            }
        }

        public async Task<Tuple<bool, int, string>> CreateSessions()
        {
            // A row with no class gives a null RaceClassId, and a row with no championship or the
            // "<None>" entry gives ChampionshipId 0. Both count as no choice.
            var classSettings = ClassSettings.Select(s =>
                new ObriNoService.Client.Services.Import.ClassSetting(s.Id)
                {
                    RaceClassId = s.SelectedClasse?.RaceClassId,
                    ChampionshipId = s.SelectedChampionship?.ChampionshipId ?? 0,
                    SubClass = s.SelectedSubClasse,
                    GroupName = s.GroupName
                    }).ToList();
            // Only groups still marked Use are sent; unticked groups are dropped.
            var competitorGroups = CompetitorGroups.Where(g => g.Use).Select(g =>
                    new CompetitorGroupTemplateInfo() { Code = g.Code, Name = g.Name }).ToArray();

            // SelectedTrack is read without a null check, so this relies on CanGoForward having
            // held before it is called.
            var result = await _generalEventImportService.CreateEvent(
                _template, 
                _booking, 
                EventName,
                SelectedTrack.TrackId, 
                _importDrivers, 
                ChampRoundNumber,
                NumberOfCompetitors,
                classSettings, 
                competitorGroups);
            // The service result's three items are copied into a new tuple of the same shape.
            return Tuple.Create(result.Item1, result.Item2, result.Item3);
        }

        /// <summary>
        /// There is only one page here (IsFirstPage and IsLastPage are both true), so moving
        /// forward or back has nothing to do and completes at once.
        /// </summary>
        public Task MoveToNextStep()
        {
            return Task.FromResult(true);
        }

        public Task MoveBack()
        {
            return Task.FromResult(true);
        }

        public bool MustShowUi
        {
            // The page can be skipped only when the name, championship and class panels are all
            // hidden. ShowTracksPanel and ShowNumberOfCompetitorsPanel do not count here.
            get { return ShowNamePanel || ShowChampsPanel || ShowRaceClassesPanel; }
        }

        public bool CanGoForward
        {
            get
            {
                // Only the first class row must have a class; later rows may stay empty. The
                // competitor count is checked only when its panel is shown. For example, a hidden
                // panel with 0 competitors still passes, while a shown panel with 0 fails.
                return
                    string.IsNullOrWhiteSpace(Error) &&
                    SelectedTrack != null &&
                    !string.IsNullOrWhiteSpace(EventName) &&
                    ClassSettings.Any() &&
                    ClassSettings.First().SelectedClasse != null &&
                    (!ShowNumberOfCompetitorsPanel || NumberOfCompetitors > 0);
            }
        }

        public bool IsFirstPage
        {
            get { return true; }
        }

        public bool IsLastPage
        {
            get { return true; }
        }

        /// <summary>
        /// Only the catch in Initialize writes this, and nothing clears it again, so a failed load
        /// keeps CanGoForward false.
        /// </summary>
        public string Error { get; private set; }

        private void ReloadClassSettings(IEnumerable<RaceClassSelectionViewModel> classes)
        {
            // Old rows are unsubscribed before the clear, so rows that have been replaced stop
            // forwarding their changes to this view model.
            foreach (var cs in ClassSettings)
            {
                cs.PropertyChanged -= OnClassSettingsPropertyChanged;
            }
            ClassSettings.Clear();
            foreach (var classSetting in classes)
            {
                classSetting.PropertyChanged += OnClassSettingsPropertyChanged;
                ClassSettings.Add(classSetting);
            }
        }

        private void OnClassSelectionChanged(GeneralEventSettings settings)
        {
            // ShowChamp is true when any row offers a real championship (id above 0). The "<None>"
            // entry has id 0, so it alone does not count.
            var showChamp = ClassSettings.Any(cs => cs.Championships.Any(c => c.ChampionshipId > 0));
            // With no selected championship the lifted comparison null > 0 is false, so that row
            // does not turn on the panel. A championship with 3 rounds does.
            var showChampsPanel = ClassSettings.Any(cs => cs.SelectedChampionship?.NumberOfRounds > 0);
            ShowChampsPanel = showChampsPanel;
            ShowChamp = showChamp;

        }

        private void OnClassSettingsPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A change in any row is raised as a dotted name; for example, a SelectedClasse change
            // in a row is raised as "ClassSettings.SelectedClasse".
            NotifyOfPropertyChange($"ClassSettings.{e.PropertyName}");
        }

    }

    /// <summary>
    /// One class row on the page. It offers the race classes and narrows the championship and
    /// sub-class choices to those of the chosen class.
    /// </summary>
    public class RaceClassSelectionViewModel : NotifyObject
    {
        private readonly IEnumerable<ChampionshipInfo> _championships;
        private readonly Func<bool> _isChampEvent;
        private readonly Action _classSelectionChanged;

        private string _groupName;
        private ChampionshipInfo _selectedChampionship;
        private RaceClassInfo _selectedClasse;
        private string _selectedSubClasse;
        private string _classInfo;

        /// <summary>
        /// Championships and SubClasses start empty and are only filled when SelectedClasse is
        /// assigned. With a null classSetting, nothing is assigned: Id stays Guid.Empty and both
        /// lists stay empty.
        /// </summary>
        public RaceClassSelectionViewModel(
            IEnumerable<RaceClassInfo> classes,
            IEnumerable<ChampionshipInfo> championships, 
            ObriNoService.Client.Services.Import.ClassSetting classSetting, 
            Func<bool> isChampEvent,
            Action classSelectionChanged)
        {
            _championships = championships;
            _isChampEvent = isChampEvent;

            Classes = new BindableCollection<RaceClassInfo>(classes);
            Championships = new BindableCollection<ChampionshipInfo>();
            SubClasses = new BindableCollection<string>();

            if (classSetting != null)
            {
                Id = classSetting.Id;
                GroupName = classSetting.GroupName;
                // Shows the code and the count, for example a class code K1 with 12 competitors
                // gives "K1 (12)".
                ClassInfo = $"{classSetting.ClassCode} ({classSetting.NumberOfCompetitors})";

                var selectedClas = Classes.FirstOrDefault(c => c.RaceClassId == classSetting.RaceClassId);
                // Assigning the class fills the championship and sub-class lists, so the matches
                // below can only find entries after this line.
                SelectedClasse = selectedClas;
                // A championship is matched only when the class was found and the saved id is
                // above 0; otherwise the "<None>" default chosen by the class setter stays.
                if (selectedClas != null && classSetting.ChampionshipId > 0)
                {
                    SelectedChampionship = Championships.FirstOrDefault(c => c.ChampionshipId == classSetting.ChampionshipId);
                }
                // If the saved sub class is not among the chosen class's codes, FirstOrDefault
                // gives null here rather than the empty-string entry.
                SelectedSubClasse = SubClasses.FirstOrDefault(sc => sc == classSetting.SubClass);
            }
            // The callback is assigned last, so the setters called above do not invoke it during
            // construction.
            _classSelectionChanged = classSelectionChanged;
        }

        public Guid Id { get; }

        public string GroupName
        {
            get { return _groupName; }
            set
            {
                Set(ref _groupName, value);
            }
        }

        public string ClassInfo
        {
            get { return _classInfo; }
            set
            {
                Set(ref _classInfo, value);
            }
        }

        public IObservableCollection<RaceClassInfo> Classes { get; }
        public RaceClassInfo SelectedClasse
        {
            get { return _selectedClasse; }
            set
            {
                // The lists below are rebuilt on every assignment, even when the same class is set
                // again, and any championship or sub-class choice is reset.
                Set(ref _selectedClasse, value);
                Championships.Clear();
                // The id-0 "<None>" entry always comes first, so the default choice maps to
                // ChampionshipId 0 in CreateSessions.
                Championships.Add(new ChampionshipInfo() { ChampionshipId = 0, ChampionshipName = "<None>" });
                if (value != null)
                {
                    // Only championships whose RaceClass has the chosen class's RaceClassId are
                    // offered.
                    Championships.AddRange(_championships.Where(c => c.RaceClass.RaceClassId == value.RaceClassId));
                }
                // This assignment already invokes the callback through the championship setter, so
                // one class change reaches the parent twice.
                SelectedChampionship = Championships.FirstOrDefault();

                SubClasses.Clear();
                // An empty string comes first and stands for no sub class, followed by the chosen
                // class's sub-class codes.
                SubClasses.Add(string.Empty);
                if (value != null)
                {
                    SubClasses.AddRange(value.SubClasses.Select(sc => sc.Code));
                }
                SelectedSubClasse = SubClasses.FirstOrDefault();

                RaiseClassSelectionChanged();
            }
        }

        private void RaiseClassSelectionChanged()
        {
            // The callback is null while the constructor runs, and also whenever a row is created
            // with a null action.
            if (_classSelectionChanged != null)
            {
                _classSelectionChanged();
            }
        }
        public IObservableCollection<ChampionshipInfo> Championships { get; }
        public ChampionshipInfo SelectedChampionship
        {
            get { return _selectedChampionship; }
            set
            {
                Set(ref _selectedChampionship, value);
                // The parent's OnClassSelectionChanged reads SelectedChampionship to decide
                // whether the championship panel is shown.
                RaiseClassSelectionChanged();
            }
        }

        public IObservableCollection<string> SubClasses { get; set; }
        public string SelectedSubClasse
        {
            get { return _selectedSubClasse; }
            set
            {
                Set(ref _selectedSubClasse, value);
            }
        }
    }

    /// <summary>
    /// One competitor group that can be ticked on or off. Initialize creates these with Use set to
    /// true.
    /// </summary>
    public class CompetitorGroupViewModel : NotifyObject
    {
        private string _code;
        private string _name;
        private bool _use;

        public string Code
        {
            get { return _code; }
            set
            {
                Set(ref _code, value);
            }
        }

        public string Name
        {
            get { return _name; }
            set
            {
                Set(ref _name, value);
            }
        }
        /// <summary>
        /// CreateSessions sends only groups with Use set to true, as code and name.
        /// </summary>
        public bool Use
        {
            get { return _use; }
            set
            {
                Set(ref _use, value);
            }
        }
    }


}
