/*
 * Loads one event template and its lookup lists from the timing service, turns it into editable
 * item view models, and writes the edited template back. LoadTemplate fills nine lookup lists
 * before fetching the template, because UpdateState and every item it builds are handed those
 * lists. UpdateState puts one general-settings item, then the sessions, then the merges into
 * _templateItems, which the view shows through a live-sorted view ordered by ItemSequence.
 * Sessions number from their stored sequence or count up from 1, and merges count up from 1001.
 * Selecting an item flags it, gives it the names of the other items, and activates it in the
 * conductor. SaveTemplate runs every item's validators, builds EventTemplateArgs from the general
 * settings and each item, and sends it.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using ObriNo.Core.Enums;
using ObriNoService.Client;
using ObriNoService.Contracts.Command.Templates;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Dto.Template;
using Caliburn.Micro;

namespace ObriNo.UI.Modules.Settings.Templates
{
    /// <summary>
    /// The conductor shows one active item at a time. The IDataErrorInfo indexer returns null for
    /// every column, so bound properties of this class never report errors. Item errors come from
    /// each item's Validators, which only SaveTemplate checks.
    /// </summary>
    public class TemplateDetailsViewModel : Conductor<ITemplateItemViewModel>, IDataErrorInfo
    {
        /// <summary>
        /// Every add, remove and rebuild happens on this collection. TemplateItems is only its
        /// sorted default view, so indexes here are insertion order, not display order.
        /// </summary>
        private readonly BindableCollection<ITemplateItemViewModel> _templateItems;
        /// <summary>
        /// A collection of template items
        /// </summary>
        public ListCollectionView TemplateItems { get; }
        private ITemplateItemViewModel _selectedTemplateItem;

        public ITemplateItemViewModel SelectedTemplateItem
        {
            get => _selectedTemplateItem;
            // The item chosen in the list is shown through SelectTemplateItem, which flags it and
            // clears the flag on the others.
            set
            {
                // Clearing the old item's flag here matters when value is null. In that case
                // SelectTemplateItem is skipped, so this line is the only place the old flag is
                // cleared.
                if (_selectedTemplateItem != null)
                {
                    _selectedTemplateItem.ItemSelected = false;
                }

                _selectedTemplateItem = value;

                if (value != null)
                {
                    SelectTemplateItem(value);
                }
            }
        }

        /// <summary>
        /// Each Load* method clears and refills these lists in place, so the list objects never
        /// change. Every item built here is handed the same instances that later loads refill.
        /// </summary>
        private readonly List<RaceClassInfo> _classes = new List<RaceClassInfo>();
        private readonly List<ChampionshipInfo> _championships = new List<ChampionshipInfo>();
        private readonly List<TrackInfo> _tracks = new List<TrackInfo>();
        private readonly List<SessionTypeInfo> _sessionTypes = new List<SessionTypeInfo>();
        private readonly List<PointSchemeInfo> _pointSchemes = new List<PointSchemeInfo>();
        private readonly List<GridTypeInfo> _gridTypes = new List<GridTypeInfo>();
        private readonly List<GridTiebreakInfo> _gridTiebreaks = new List<GridTiebreakInfo>();
        private readonly List<MergeTypeInfo> _mergeTypes = new List<MergeTypeInfo>();
        private readonly List<MergeTiebreakInfo> _mergeTiebreaks = new List<MergeTiebreakInfo>();
        private readonly ITimingServiceClient _timingServiceClient;
        public TemplateDetailsViewModel(int templateId, ITimingServiceClient timingServiceClient)
        {
            _templateItems = new BindableCollection<ITemplateItemViewModel>();
            // WPF returns a ListCollectionView as the default view of an IList, which makes this
            // cast hold for the BindableCollection.
            TemplateItems = (ListCollectionView)CollectionViewSource.GetDefaultView(_templateItems);
            // A SortDescription with no direction given sorts ascending, so lower ItemSequence
            // values are shown first.
            TemplateItems.SortDescriptions.Add(new SortDescription {PropertyName = "ItemSequence"});
            // Live sorting re-sorts the view when an item's ItemSequence changes, so editing a
            // sequence moves the item without rebuilding the list.
            TemplateItems.IsLiveSorting = true;
            TemplateItems.LiveSortingProperties.Add("ItemSequence");
            TemplateId = templateId;
            _timingServiceClient = timingServiceClient;
        }

        private GetEventTemplateArgs.Response _originalState;

        /// <summary>
        /// Caliburn runs OnInitializeAsync and then OnActivateAsync on the first activation, so
        /// both load the template. Every load rebuilds all items through UpdateState, which drops
        /// any unsaved edits.
        /// </summary>
        protected override async Task OnInitializeAsync(CancellationToken cancellationToken)
        {
            ErrorMessage = null;
            await LoadTemplate(TemplateId);
            await base.OnInitializeAsync(cancellationToken);
        }

        protected override async Task OnActivateAsync(CancellationToken cancellationToken)
        {
            ErrorMessage = null;
            await LoadTemplate(TemplateId);
            await base.OnActivateAsync(cancellationToken);
        }

        private string _errorMessage;

        /// <summary>
        /// ShowMessagesPanel is computed from both messages, so each setter must raise its change
        /// notification as well.
        /// </summary>
        public string ErrorMessage
        {
            get => _errorMessage;
            set
            {
                Set(ref _errorMessage, value);
                NotifyOfPropertyChange(nameof(ShowMessagesPanel));
            }
        }

        private string _infoMessage;

        public string InfoMessage
        {
            get => _infoMessage;
            set
            {
                Set(ref _infoMessage, value);
                NotifyOfPropertyChange(nameof(ShowMessagesPanel));
            }
        }

        /// <summary>
        /// The panel is visible while either message holds non-blank text.
        /// </summary>
        public bool ShowMessagesPanel => string.IsNullOrWhiteSpace(ErrorMessage) == false || string.IsNullOrWhiteSpace(InfoMessage) == false;



        /// <summary>
        /// The item must be non-null, because PreActivate is called on it. The lists passed to it
        /// leave out the item itself, so its duplicate-name checks compare only against the other
        /// items. ActivateItemAsync is not awaited, so this method returns before the conductor
        /// finishes switching items.
        /// </summary>
        public void SelectTemplateItem(ITemplateItemViewModel item)
        {
            foreach (var i in _templateItems)
            {
                i.ItemSelected = (item == i);
            }

            item.PreActivate(OtherTemplateItemNames(item), CompetitorGroups, OtherSessionGroups(item), OtherMergeNames(item));
            ActivateItemAsync(item);
        }

        /// <summary>
        /// Only sessions are counted, so merge names and the general-settings item are left out.
        /// </summary>
        private List<string> OtherTemplateItemNames(ITemplateItemViewModel item)
        {
            return _templateItems.Where(i => i != item)
                .OfType<TemplateSessionViewModel>()
                .Select(x => x.Name)
                .ToList();
        }

        /// <summary>
        /// Blank group names are dropped and duplicates are removed. For example, other sessions in
        /// groups "A", "A" and "" yield ["A"].
        /// </summary>
        private List<string> OtherSessionGroups(ITemplateItemViewModel item)
        {
            return _templateItems.Where(i => i != item)
                .OfType<TemplateSessionViewModel>()
                .Select(x => x.SessionGroupName)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Distinct()
                .ToList();
        }

        private List<string> OtherMergeNames(ITemplateItemViewModel item)
        {
            return _templateItems.Where(i => i != item)
                .OfType<TemplateMergeViewModel>()
                .Select(m => m.Name)
                .ToList();
        }

        /// <summary>
        /// Builds a new list on every read. It keeps only competitor groups with a non-blank code
        /// from the general-settings item, so groups still being typed in without a code are not
        /// offered to sessions.
        /// </summary>
        private List<CompetitorGroupTemplateViewModel> CompetitorGroups => _templateItems.OfType<TemplateGeneralSettingsViewModel>()
            .SelectMany(x => x.CompetitorGroups.Where(g => !string.IsNullOrWhiteSpace(g.Code)))
            .ToList();

        public string this[string columnName] => null;

        /// <summary>
        /// Never assigned, so it always returns null.
        /// </summary>
        public string Error { get; }

        private bool _showConfirmDeletePanel;
        /// <summary>
        /// DeleteTemplate sets this flag. CancelDelete or a successful DoDelete clears it.
        /// </summary>
        public bool ShowConfirmDeletePanel
        {
            get => _showConfirmDeletePanel;
            set => Set(ref _showConfirmDeletePanel, value);
        }
        
        public int TemplateId { get; }

        /// <summary>
        /// Rebuilds every item from a service response. The name, group and merge lists are taken
        /// from the loaded data once, before any item exists, because the collection is about to be
        /// cleared.
        /// </summary>
        private void UpdateState(GetEventTemplateArgs.Response templateResponse)
        {
            _originalState = templateResponse;

            var template = templateResponse.Template;

            var generalSettings = new TemplateGeneralSettingsViewModel();
            generalSettings.Initialize(templateResponse, _classes, _championships, _tracks);

            // Holds the names of all sessions. Each session later receives this list without its
            // own name, while each merge receives it whole.
            var templateItemNames = template.Sessions.Select(x => x.Name).ToList();

            var competitorGroups = template.CompetitorGroups
                    .Where(g => string.IsNullOrWhiteSpace(g.Code) == false)
                    .Select(g => new CompetitorGroupTemplateViewModel(null)
                        {Code = g.Code, Name = g.Name, MinCompetitorThreshold = g.MinCompetitorThreshold}).ToList();


            // Unlike OtherSessionGroups, this list removes duplicates but keeps blank or null
            // group names.
            var sessionGroups = template.Sessions.Select(x => x.Group).Distinct().ToList();

            var mergeNames = template.Merges.Select(m => m.Name).ToList();
            // The general-settings item is added first, so it sits at index 0 of the collection.
            // RemoveItem relies on that index when it falls back to another selection.
            _templateItems.Clear();
            _templateItems.Add(generalSettings);
            _templateItems.AddRange(MapTemplateSessions(template, templateItemNames, competitorGroups, sessionGroups, mergeNames));
            _templateItems.AddRange(MapTemplateMerges(template, templateItemNames, sessionGroups, mergeNames));

            // After a rebuild the general-settings item is always selected and activated.
            SelectTemplateItem(generalSettings);
        }

        /// <summary>
        /// A session with no stored sequence takes the previous session's sequence plus one. For
        /// example, stored sequences null, 5, null become 1, 5, 6.
        /// </summary>
        private List<TemplateSessionViewModel> MapTemplateSessions(EventTemplateArgs template, List<string> templateItemNames,
            List<CompetitorGroupTemplateViewModel> competitorGroups, List<string> sessionGroups,
            List<string> mergeNames)
        {
            var sessions = new List<TemplateSessionViewModel>();
            if (template.Sessions != null)
            {
                var sequenceOverride = 0.0;
                foreach (var ses in template.Sessions)
                {
                    var sessionSequence = ses.Sequence ?? sequenceOverride + 1;

                    sessions.Add(Map(ses, sessionSequence,
                        templateItemNames.Where(n => n != ses.Name).ToList(), competitorGroups, sessionGroups, mergeNames));

                    sequenceOverride = sessionSequence;
                }
            }

            return sessions;
        }

        /// <summary>
        /// Stored merge sequences are not used. Merges get 1001, 1002, and so on in list order,
        /// which sorts them after any sessions numbered below 1001.
        /// </summary>
        private List<TemplateMergeViewModel> MapTemplateMerges(EventTemplateArgs template, List<string> templateItemNames, List<string> sessionGroups,
            List<string> mergeNames)
        {
            var merges = new List<TemplateMergeViewModel>();
            if (template.Merges != null)
            {
                var sequenceOverride = 1000.0;
                foreach (var merge in template.Merges)
                {
                    merges.Add(Map(merge, sequenceOverride + 1,
                        templateItemNames, sessionGroups, mergeNames.Where(n => n != merge.Name).ToList()));
                    sequenceOverride++;
                }
            }

            return merges;
        }

        /// <summary>
        /// Each item receives this method as its remove callback.
        /// </summary>
        private void RemoveItem(ITemplateItemViewModel item)
        {
            // Removing the item clears the list's selection, and with it the item's flag.
            var wasSelected = item.ItemSelected;
            _templateItems.Remove(item);

            if (wasSelected)
            {
                // When the removed item was selected, selection falls back to index 0 in insertion
                // order, which after a load is the general-settings item.
                SelectTemplateItem(_templateItems[0]);
            }
        }

        private TemplateSessionViewModel Map(SessionTemplateInfo ses, double sequence,
            List<string> otherSessionNames,
            List<CompetitorGroupTemplateViewModel> competitorGroups, List<string> sessionGroups, List<string> mergeNames)
        {
            // The session is given RemoveItem and AddSession as callbacks, so it can remove itself
            // or add a session through this view model.
            var sessionViewModel = new TemplateSessionViewModel(_sessionTypes, _tracks, _pointSchemes, _gridTypes, _gridTiebreaks, RemoveItem, AddSession);
            sessionViewModel.Initialize(ses, sequence, otherSessionNames, competitorGroups, sessionGroups, mergeNames);
            
            return sessionViewModel;
        }

        private TemplateMergeViewModel Map(MergeTemplateInfo merge, double sequence, List<string> sessionNames,
            List<string> sessionGroups, List<string> otherMergeNames)
        {
            // Unlike a session, a merge takes its sequence through the constructor rather than
            // through Initialize.
            var mergeViewModel = new TemplateMergeViewModel(sequence, _mergeTypes, _mergeTiebreaks, _pointSchemes, RemoveItem, AddMerge);
            mergeViewModel.Initialize(merge, sessionNames, sessionGroups, otherMergeNames);
            
            return mergeViewModel;
        }

        /// <summary>
        /// Lookups are loaded one after another before the template. Any exception at any step ends
        /// up in ErrorMessage and leaves the current items as they were.
        /// </summary>
        private async Task LoadTemplate(int templateId)
        {
            try
            {
                await LoadTracks();
                await LoadClasses();
                await LoadChampionships();
                await LoadSessionTypes();
                await LoadPointSchemes();
                await LoadGridTypes();
                await LoadGridTiebreaks();
                await LoadMergeTypes();
                await LoadMergeTiebreaks();
                var template = await _timingServiceClient.Templates.GetEventTemplate(templateId);

                // A response with Success false is ignored without a message, so the previous
                // items stay on screen.
                if (template.Success)
                {
                    UpdateState(template);
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = $"Failed to load template: {ex.Message}";
            }
        }

        /// <summary>
        /// Every Load* method follows the same pattern: it replaces the list contents only on a
        /// successful response and otherwise keeps what was loaded before.
        /// </summary>
        private async Task LoadTracks()
        {
            var tracksResponse = await _timingServiceClient.GetTracks(false);
            if (tracksResponse.Success)
            {
                _tracks.Clear();
                _tracks.AddRange(tracksResponse.Tracks);
            }
        }

        private async Task LoadClasses()
        {
            var classesResponse = await _timingServiceClient.GetRaceClasses(false);
            if (classesResponse.Success)
            {
                _classes.Clear();
                _classes.AddRange(classesResponse.Classes);
            }
        }

        private async Task LoadChampionships()
        {
            var championshipsResponse = await _timingServiceClient.GetChampionships(false);
            if (championshipsResponse.Success)
            {
                _championships.Clear();
                _championships.AddRange(championshipsResponse.Championships);
            }
        }

        private async Task LoadSessionTypes()
        {
            var sesTypesResponse = await _timingServiceClient.GetSessionTypes();
            if (sesTypesResponse.Success)
            {
                _sessionTypes.Clear();
                _sessionTypes.AddRange(sesTypesResponse.SessionTypes);
            }
        }

        private async Task LoadPointSchemes()
        {
            var pointSchemeResponse = await _timingServiceClient.GetPointSchemes(false);
            if (pointSchemeResponse.Success)
            {
                _pointSchemes.Clear();
                _pointSchemes.AddRange(pointSchemeResponse.PointSchemes);
            }
        }

        private async Task LoadGridTypes()
        {
            var gtResponse = await _timingServiceClient.GetGridTypes();
            if (gtResponse.Success)
            {
                _gridTypes.Clear();
                _gridTypes.AddRange(gtResponse.GridTypes);
            }
        }

        private async Task LoadGridTiebreaks()
        {
            var gtbResponse = await _timingServiceClient.GetGridTiebreaks();
            if (gtbResponse.Success)
            {
                _gridTiebreaks.Clear();
                _gridTiebreaks.AddRange(gtbResponse.GridTiebreaks);
            }
        }

        private async Task LoadMergeTypes()
        {
            var mergeTypesResponse = await _timingServiceClient.GetMergeTypes();
            if (mergeTypesResponse.Success)
            {
                _mergeTypes.Clear();
                _mergeTypes.AddRange(mergeTypesResponse.MergeTypes);
            }
        }

        private async Task LoadMergeTiebreaks()
        {
            var mergeTiebreaksResponse = await _timingServiceClient.GetMergeTiebreaks();
            if (mergeTiebreaksResponse.Success)
            {
                _mergeTiebreaks.Clear();
                _mergeTiebreaks.AddRange(mergeTiebreaksResponse.MergeTiebreaks);
            }
        }

        public void AddSession()
        {
            // The new session takes the highest session sequence plus one. For example, sessions
            // at 1, 2 and 5 give 6, and no sessions gives 1.
            var newSequence = GetNextSequence<TemplateSessionViewModel>();

            var ses = new SessionTemplateInfo
            {
                Name = "New Session",
                SessionTypeId = (int)SessionType.Practice,
                Sequence = newSequence,
                Duration = "10m"
            };

            AddSession(ses);
        }

        /// <summary>
        /// The new model is not yet in the collection when the Other* lists are built. The lists
        /// therefore hold all existing sessions, groups and merges. A null sequence becomes 0, and
        /// the new item is not selected.
        /// </summary>
        public void AddSession(SessionTemplateInfo st)
        {
            var sessionModel = new TemplateSessionViewModel(_sessionTypes, _tracks, _pointSchemes, _gridTypes, _gridTiebreaks, RemoveItem, AddSession);

            sessionModel.Initialize(st, st.Sequence ?? 0,
                OtherTemplateItemNames(sessionModel), CompetitorGroups, OtherSessionGroups(sessionModel), OtherMergeNames(sessionModel));

            _templateItems.Add(sessionModel);
        }

        public void AddMerge()
        {
            var mergeInfo = new MergeTemplateInfo
            {
                Name = "New Merge",
                MergeOn = Core.Enums.MergeGrouping.Driver,
                MergeTypeId = 1
            };

            AddMerge(mergeInfo);
        }

        public void AddMerge(MergeTemplateInfo mt)
        {
            // With no merges, GetNextSequence gives 1, which the floor raises to 1001. With merges
            // at 1001 and 1002 it gives 1003.
            var newSequence = Math.Max(GetNextSequence<TemplateMergeViewModel>(), 1001);

            var mergeViewModel = new TemplateMergeViewModel(newSequence, _mergeTypes, _mergeTiebreaks, _pointSchemes, RemoveItem, AddMerge);
            // OtherTemplateItemNames returns only session names, so the merge receives every
            // session name.
            mergeViewModel.Initialize(mt, OtherTemplateItemNames(mergeViewModel), OtherSessionGroups(mergeViewModel), OtherMergeNames(mergeViewModel));
            _templateItems.Add(mergeViewModel);
        }

        private double GetNextSequence<T>() where T: ITemplateItemViewModel
        {
            // FirstOrDefault gives 0 when no item of type T exists, so the result is then 1.
            return _templateItems.OfType<T>().Select(s => s.ItemSequence).OrderByDescending(seq => seq).FirstOrDefault() + 1;
        }

        /// <summary>
        /// Clears both messages, then collects the message of every validator on every item. Any
        /// non-empty message stops the save before anything is sent.
        /// </summary>
        public async Task SaveTemplate()
        {
            ErrorMessage = null;
            InfoMessage = null;

            var errors = _templateItems
                .SelectMany(i => i.Validators.Select(v => v.Value()).Where(er => !string.IsNullOrEmpty(er)))
                .ToList();

            if (errors.Any())
            {
                ErrorMessage = "Please coorect all errors before saving";
                return;
            }

            // First throws if there is no general-settings item, which UpdateState always adds.
            var ge = TemplateItems.OfType<TemplateGeneralSettingsViewModel>().First();
            // EventName is left null when the general settings require an event name, and is
            // otherwise set to the template name. Competitor groups and grid settings with a blank
            // code or group name are dropped. Sessions and merges are read through the sorted
            // view, so the arrays follow ItemSequence order.
            var template = new EventTemplateArgs
            {
                TemplateId = TemplateId,
                TemplateName = ge.TemplateName,
                EventName = ge.RequireEventName ? null : ge.TemplateName,
                RaceClassIds = ge.SelectedClasses.Select(c => c.RaceClassId).ToArray(),
                ChampionshipIds = ge.SelectedChampionships.Select(c => c.ChampionshipId).ToArray(),
                ImportDrivers = ge.ImportDrivers,
                TrackId = ge.SelectedTrack?.Id,
                GroupName = ge.GroupName,
                KartAssignmentType = ge.SelectedKartAssignmentType?.Item ?? default(Core.Enums.KartAssignmentType),
                RetainKartAcrossSessions = ge.UseSameKart,
                NumberOfCompetitors = ge.NumberOfDrivers,
                NumberDisplayMode = ge.SelectedNumberDisplayMode?.Item,

                CompetitorGroups = ge.CompetitorGroups
                    .Where(g => string.IsNullOrWhiteSpace(g.Code) == false)
                    .Select(g => new CompetitorGroupTemplateInfo { Code = g.Code, Name = g.Name, MinCompetitorThreshold = g.MinCompetitorThreshold })
                    .ToArray(),

                GroupAssignment = ge.SelectedCompetitorGroupAssignment?.Item,
                GenerateGridsForGroups = ge.GridSettings
                    .Where(gs => string.IsNullOrWhiteSpace(gs.GroupName) == false)
                    .Select(gs => new GridGenerationOptions
                    {
                        GroupName = gs.GroupName,
                        HeatsPerDriver = gs.HeatsPerDriver,
                        MaxOnGrid = gs.MaxOnGrid,
                        KeepGroupsTogether = gs.KeepGroupsTogether

                    }).ToArray(),
                ChampEvent = ge.ChampEvent,
                CreateKarts = ge.CreateKarts,
                CompetitorPrefix = ge.CompetitorPrefix,
                Interleave = ge.Interleave,
                PublishResults = ge.Publish,
                ShowGridWizard = ge.ShowGridWizard,
                ResultCodePrefix = ge.ResultCodePrefix,
                UseTransponderMap = ge.UseTxMap,
                AllocateKartNumbers = ge.AllocateKartNumbers,

                Sessions = TemplateItems.OfType<TemplateSessionViewModel>()
                    .Select(s => s.ToSessionTemplateInfo())
                    .ToArray(),

                Merges = TemplateItems.OfType<TemplateMergeViewModel>()
                    .Select(m => m.ToMergeTemplateInfo())
                    .ToArray()
            };

            InfoMessage = "Saving template";

            var response = await _timingServiceClient.Templates.SaveEventTemplate(TemplateId, ge.TemplateName, Core.Enums.EventType.General, ge.Sequence, ge.GroupName, template);

            if (response.Success)
            {
                InfoMessage = "Template saved successfully";
                // After five seconds InfoMessage is cleared, whatever it holds at that point.
                await Task.Delay(5000);
                InfoMessage = null;
            }
            else
            {
                ErrorMessage = $"Failed to save template: {response.Error}";
            }
        }

        /// <summary>
        /// The service's response is not inspected here, so neither message changes.
        /// </summary>
        public async Task CopyTemplate()
        {
            await _timingServiceClient.Templates.CopyEventTemplate(TemplateId);
        }

        public void DeleteTemplate()
        {
            ShowConfirmDeletePanel = true;
        }

        public void CancelDelete()
        {
            ShowConfirmDeletePanel = false;
        }

        /// <summary>
        /// On failure the confirm panel stays open and shows the service's error. On success only
        /// the panel closes; this view model does not reload or close itself.
        /// </summary>
        public async Task DoDelete()
        {
            ErrorMessage = null;

            var response = await _timingServiceClient.Templates.DeleteEventTemplate(TemplateId);

            if (!response.Success)
            {
                ErrorMessage = response.Error;
            }
            else
            {
                ShowConfirmDeletePanel = false;
            }
        }
    }
}
