/*
 * Backs the first step of a club event import: Initialize loads tracks, championships and race
 * classes from the timing service client and wraps every imported class in an
 * ImportClassGroupViewModel shown through a grouped, filtered collection view. Event-level
 * properties read and write straight through to the ImportEventDetailsInfo given to Initialize, so
 * their setters and the championship loops need Initialize to have run first. GroupClasses,
 * SplitClasses and Remove act on SelectedClasses, rewrite the event's ClassGroups arrays or flags,
 * and then refresh the view. A dictionary of named checks feeds both the IDataErrorInfo indexer
 * and IsValid.
 */
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.Extensions;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Dto.Import;
using Caliburn.Micro;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Data;

namespace ObriNo.UI.Modules.Events.Flyouts
{


    public class ClubImportStep1ViewModel: NotifyObject, IStepViewModel, IDataErrorInfo
    {

        private readonly ITimingServiceClient _timingServiceClient;
        private IObservableCollection<ImportClassGroupViewModel> _raceClassGroups;
        private bool _showGroupsPanel;
        private bool _enableResultsEventCode;
        /// <summary>
        /// Maps a property name to a check that returns an error message or null; the keys are also
        /// the property names re-notified at the end of Initialize.
        /// </summary>
        private readonly IDictionary<string, Func<string>> _validations;
        /// <summary>
        /// Until Initialize finishes, every validation returns null so no errors show before data
        /// is loaded; together with _eventDetails it also lets Initialize skip reloading the same
        /// event.
        /// </summary>
        private bool _initialized;
        private ICollectionView _classGroups;
        private ImportEventDetailsInfo _eventDetails;
        private bool _isChampRound;
        private bool _showClassTrackSelection;

        public ClubImportStep1ViewModel(ITimingServiceClient timingServiceClient)
        {
            _timingServiceClient = timingServiceClient;
            _validations = BuildValidations();
            Tracks = new BindableCollection<TrackInfo>();
            Warnings = new BindableCollection<string>();
            SelectedClasses = new BindableCollection<ImportClassGroupViewModel>();
            // Clearing or changing the selection re-raises the Can guards so the group, split and
            // remove actions enable or disable; Caliburn.Micro pairs CanX properties with X
            // methods.
            SelectedClasses.CollectionChanged += (sender, args) =>
            {
                NotifyOfPropertyChange("CanGroupClasses");
                NotifyOfPropertyChange("CanSplitClasses");
                NotifyOfPropertyChange("CanRemove");
            };
     
        }

        public async Task Initialize(ImportEventDetailsInfo evt, Action validationCallback)
        {
            // Only the same object instance skips the reload; a different instance with equal
            // contents is loaded again.
            if (_initialized && ReferenceEquals(evt, _eventDetails))
                return;

            _eventDetails = evt;


            // When the call fails, Tracks keeps whatever it held before and no track is chosen
            // here.
            var trackResponse = await _timingServiceClient.GetTracks(false);
            if (trackResponse.Success)
            {
                Tracks.Clear();
                Tracks.AddRange(trackResponse.Tracks);
                // The SelectedTrack setter writes the chosen id back into evt.TrackId, so
                // assigning null here stores 0.
                SelectedTrack = Tracks.FirstOrDefault(t => t.TrackId == evt.TrackId);
                if (SelectedTrack == null && evt.TrackId > 0)
                    SelectedTrack = Tracks.FirstOrDefault(t => t.TrackId == evt.TrackId);
                // With exactly one track available it is chosen automatically when nothing
                // matched.
                if (SelectedTrack == null && Tracks.Count == 1)
                    SelectedTrack = Tracks.First();
            }

            // The duplicate check passed into each class reads _raceClassGroups only when it runs,
            // so it sees the collection assigned on the next line.
            var groups = await BuildClassGroups(evt, validationCallback);
            _raceClassGroups = new BindableCollection<ImportClassGroupViewModel>(groups);
            // The default view is grouped by GroupKey, and the filter hides entries flagged
            // Removed, which is how Remove takes a class out of sight without deleting it.
            ClassGroups = CollectionViewSource.GetDefaultView(_raceClassGroups);
            ClassGroups.GroupDescriptions.Clear();
            ClassGroups.GroupDescriptions.Add(
                new PropertyGroupDescription {PropertyName = "GroupKey"});
            ClassGroups.Filter = o =>
            {
                var c = o as ImportClassGroupViewModel;
                return c != null && !c.Removed;
            };
           

            // The panel shows when there is more than one class, any class is invalid, or any
            // matched a championship class; a single valid non-championship class keeps it hidden.
            ShowGroupsPanel = _raceClassGroups.Count > 1 || _raceClassGroups.Any(x => x.IsValid == false || ( x.SelectedRaceClasse != null && x.SelectedRaceClasse.IsChampClass));
                

            // These setters have side effects: RoundNumber pushes null into every class and into
            // ResultsEventCode, PublishResult enables the code field, and IsChampRound applies
            // default championships to every class.
            RoundNumber = null;
            EventDate = evt.EventDate;
            StartTime = evt.StartTime;
            PublishResult = true;
            ResultsEventCode = null;
            Warnings.Clear();
            Warnings.AddRange(evt.Warnings);
            IsChampRound = true;
            ShowClassTrackSelection = evt.EnableClassTrackSelection;
            _initialized = true;

            // Each validated property is re-notified so bindings query the indexer again now that
            // _initialized is true.
            foreach (var v in _validations.Keys) 
                NotifyOfPropertyChange(v);
        }

        /// <summary>
        /// Failed championship or class responses fall back to empty lists. SelectMany yields one
        /// view model per GroupedClassInfo, paired with its parent group; groups holding 2 and 1
        /// classes give 3 view models.
        /// </summary>
        private async Task<IObservableCollection<ImportClassGroupViewModel>> BuildClassGroups(
            ImportEventDetailsInfo evt, Action validationCallback)
        {
            var champResponse = await _timingServiceClient.GetChampionships(false);
            var champs = champResponse.Success ? champResponse.Championships.Select(c => new ChampionshipInfoViewModel
            {
                Championship = c
            }).ToList() : new List<ChampionshipInfoViewModel>();
            var rcResponse = await _timingServiceClient.GetRaceClasses(false);
            var classes = rcResponse.Success ? rcResponse.Classes : new RaceClassInfo[] { };

            return new BindableCollection<ImportClassGroupViewModel>(evt.ClassGroups.SelectMany(g => g.ClassGrouping,
                (g, c) =>
                {
                    // The race class is matched by RaceClassId and is null when absent from the
                    // list; the class track comes from the parent group's TrackId, and all classes
                    // share this object's Tracks collection.
                    var vm = new ImportClassGroupViewModel(c, CheckForDuplicateClassSelection)
                    {
                        AllChampionships = champs,
                        
                        RaceClasses = classes,
                        Group = g,
                        SelectedRaceClasse = classes.FirstOrDefault(rc => rc.RaceClassId == c.RaceClassId),
                        Tracks = Tracks,
                        SelectedTrack = Tracks.FirstOrDefault(t => t.TrackId == g.TrackId)
                    };
                    // Any property change on a class calls the host's callback so it can re-check
                    // validity.
                    vm.PropertyChanged += (sender, args) =>
                    {
                        validationCallback();
                    };
                    return vm;
                }));
        }

        /// <summary>
        /// True when another class entry, told apart by GroupedClassInfo.Id, already has the same
        /// race class selected; the entry being checked is excluded.
        /// </summary>
        private bool CheckForDuplicateClassSelection(GroupedClassInfo clsGrp, RaceClassInfo info)
        {
            return _raceClassGroups.Any(grp => grp.GroupedClassInfo.Id != clsGrp.Id && grp.SelectedRaceClasse?.RaceClassId == info.RaceClassId);
        }

        public string EventName
        {
            get {
                if (_eventDetails != null)
                    return _eventDetails.EventName;
                return string.Empty;
            }
            set
            {
               
                _eventDetails.EventName = value;
                NotifyOfPropertyChange();
            }
        }

        
        public bool IsChampRound
        {
            get => _isChampRound;
            set
            {
                _isChampRound = value;
                NotifyOfPropertyChange();
                NotifyOfPropertyChange(nameof(ShowChampRoundPanel));
                // Turning the round off clears every class's championship; turning it on restores
                // their defaults.
                if (value == false)
                {
                    SetChampToNone();
                }
                else
                {
                    SetDefaultChamp();
                }
            }
        }

        private void SetChampToNone()
        {
            foreach (var c in _raceClassGroups)
                c.SetChampToNone();
        }

        private void SetDefaultChamp()
        {
            foreach (var c in _raceClassGroups)
                c.SetDefaultChamp();
        }

        public bool ShowChampRoundPanel => IsChampRound;
        public string RoundNumber
        {
            // Returns the most common round among classes that have one: rounds 3, 3 and 5 give
            // "3". OrderByDescending is stable, so ties go to the value seen first; with no values
            // or before Initialize the result is "".
            get => _raceClassGroups?.Where(c => c.ChampRoundValue.HasValue)
                .GroupBy(c => c.ChampRoundValue)
                .OrderByDescending(c => c.Count())
                .Select(c => c.Key.ToString()).FirstOrDefault() ?? "";
            // The raw string is written to every class, then copied into ResultsEventCode so the
            // code follows the round number.
            set
            {
                foreach (var c in _raceClassGroups)
                {
                    c.ChampRound = value;
                }

                NotifyOfPropertyChange();
                ResultsEventCode = value;
            }
        }

       
        public DateTime EventDate
        {
            get => _eventDetails?.EventDate ?? DateTime.MinValue;
            set
            {
                _eventDetails.EventDate = value;
                NotifyOfPropertyChange();
            }
        }

        public TimeSpan StartTime
        {
            get => _eventDetails?.StartTime ?? TimeSpan.Zero;
            set
            {
                _eventDetails.StartTime = value;
                NotifyOfPropertyChange();
            }
        }

        public IObservableCollection<TrackInfo> Tracks { get; }

        /// <summary>
        /// Derived from _eventDetails.TrackId on every read rather than stored, so it is null
        /// before Initialize or when that id is not in Tracks.
        /// </summary>
        public TrackInfo SelectedTrack
        {
            get
            {
                return _eventDetails != null ? Tracks.FirstOrDefault(t => t.TrackId == _eventDetails.TrackId) : null;
            }
            set
            {
                // Classes still on the old event track follow the new one, while classes set to
                // another track keep it: moving from 4 to 7 changes a class on 4 to 7 and leaves
                // one on 9 alone.
                var oldTrackId = _eventDetails.TrackId;
                _eventDetails.TrackId = value?.TrackId ?? 0;
                if (value != null && _raceClassGroups != null)
                {
                    foreach (var grp in _raceClassGroups)
                    {
                        if (grp.SelectedTrack != null && grp.SelectedTrack.TrackId == oldTrackId)
                            grp.SelectedTrack = grp.Tracks.FirstOrDefault(t => t.TrackId == value.TrackId);
                    }
                }
                NotifyOfPropertyChange();
            }
        }

        public bool PublishResult
        {
            get => _eventDetails?.PublishResultsToWeb ?? false;
            set
            {
                _eventDetails.PublishResultsToWeb = value;
                NotifyOfPropertyChange();
                // ResultsEventCode is re-notified because its validation depends on PublishResult.
                EnableResultsEventCode = PublishResult;
                NotifyOfPropertyChange(() => ResultsEventCode);
            }
        }

        public string ResultsEventCode
        {
            get {
                if (_eventDetails != null)
                    return _eventDetails.ResultsEventCode;
                return string.Empty;
            }
            set
            {
                
                _eventDetails.ResultsEventCode = value;
                NotifyOfPropertyChange();
            }
        }

       
        public bool EnableResultsEventCode
        {
            get => _enableResultsEventCode;
            set => Set(ref _enableResultsEventCode, value);
        }

        public bool ShowGroupsPanel
        {
            get => _showGroupsPanel;
            set => Set(ref _showGroupsPanel, value);
        }

        public ICollectionView ClassGroups
        {
            get => _classGroups;
            private set => Set(ref _classGroups, value);
        }

        public IObservableCollection<ImportClassGroupViewModel> SelectedClasses { get; }

        public IObservableCollection<string> Warnings { get; }

        /// <summary>
        /// Merges the second and later selected classes into the group of the first, numbering
        /// sequences 1, 2, 3 in selection order; selecting A (G1), B (G2), C (G3) leaves G1 holding
        /// A, B, C and drops the emptied G2 and G3. Needs a non-empty selection whose first class's
        /// group is in the event's ClassGroups.
        /// </summary>
        public void GroupClasses()
        {
            var firstClass = SelectedClasses.FirstOrDefault();
            var firstGroup = _eventDetails.ClassGroups.FirstOrDefault(x => x.GroupId == firstClass.Group.GroupId);
            var firstGrouping = firstGroup.ClassGrouping.FirstOrDefault(x => x.FormattedClassCode == firstClass.FormattedClassCode);
            var seq = 1;

            if (firstGrouping != null)
            {
                firstGrouping.Sequence = seq++;
                firstGroup.GroupType = GroupTypeInfo.Grouped;

                foreach (var selectedClass in SelectedClasses.Skip(1))
                {
                    // The group is found by FormattedClassCode; if it is the first group itself,
                    // the class is removed and appended again at the end.
                    var grp = _eventDetails.ClassGroups.FirstOrDefault(x =>
                        x.ClassGrouping.Any(c => c.FormattedClassCode == selectedClass.FormattedClassCode));
                    if (grp != null)
                    {
                        grp.ClassGrouping = grp.ClassGrouping
                            .Where(c => c.FormattedClassCode != selectedClass.FormattedClassCode).ToArray();
                        // A group emptied by the move gets an empty name and is dropped below.
                        grp.Name = string.Join(" / ", grp.ClassGrouping.Select(cg => cg.ClassName));
                        selectedClass.Group = firstGroup;
                        firstGroup.ClassGrouping = firstGroup.ClassGrouping.Concat(new[]
                        {
                            selectedClass.GroupedClassInfo
                        }).ToArray();
                        firstGroup.Name =
                            string.Join(" / ", selectedClass.Group.ClassGrouping.Select(cg => cg.ClassName));
                        selectedClass.Sequence = seq++;
                    }
                }
            }
            //Remove empty groups
            _eventDetails.ClassGroups =
                _eventDetails.ClassGroups.Where(x => x.ClassGrouping.Any()).ToArray();
            // Refresh rebuilds grouping and filtering for the changed assignments; clearing the
            // selection re-raises the Can guards through the CollectionChanged handler.
            ClassGroups.Refresh();
            SelectedClasses.Clear();
        }

        public bool CanGroupClasses => SelectedClasses.Count > 1;

        public bool CanSplitClasses => SelectedClasses.Count > 1;
        /// <summary>
        /// Every selected class after the first gets its own new group with a fresh id, named after
        /// the class, using the class's track and the first class's round; splitting A and B out of
        /// "A / B" leaves "A" and adds "B".
        /// </summary>
        public void SplitClasses()
        {
            var firstClass = SelectedClasses.FirstOrDefault();
            foreach (var selectedClass in SelectedClasses.Skip(1))
            {
                var originalGroup = selectedClass.Group;
                selectedClass.Group = new RaceClassGroupInfo
                {
                    GroupId = Guid.NewGuid(),
                    Name = selectedClass.GroupedClassInfo.ClassName,
                    TrackId = selectedClass.SelectedTrack?.TrackId,
                    ChampRound = firstClass.ChampRoundValue,
                    ClassGrouping = new[] {selectedClass.GroupedClassInfo}
                };
                selectedClass.Sequence = 1;
                _eventDetails.ClassGroups = _eventDetails.ClassGroups.Concat(new[] {selectedClass.Group}).ToArray();
                if (firstClass != null)
                {
                    // The moved class is taken out of its old group and the old group's name is
                    // rebuilt from what remains.
                    originalGroup.ClassGrouping = originalGroup.ClassGrouping
                        .Where(x => x.FormattedClassCode != selectedClass.FormattedClassCode).ToArray();
                    originalGroup.Name =
                        string.Join(" / ",
                            originalGroup.ClassGrouping.Select(cg => cg.ClassName));
                }
            }

            // Groups left with no classes are removed from the event.
            _eventDetails.ClassGroups =
                _eventDetails.ClassGroups.Where(x => x.ClassGrouping.Any()).ToArray();
            ClassGroups.Refresh();
            SelectedClasses.Clear();
        }

        /// <summary>
        /// Acts only when exactly one class is selected and only flags it; the entry stays in
        /// _raceClassGroups, so loops over that collection such as IsValid and RoundNumber still
        /// include it.
        /// </summary>
        public void Remove()
        {
            if (SelectedClasses.Count != 1)
                return;
            var cls = SelectedClasses.FirstOrDefault();
            if (cls != null)
            {
                cls.Removed = true;
            }
            SelectedClasses.Clear();
            ClassGroups.Refresh();
        }

        public bool CanRemove => SelectedClasses.Count == 1;

        public bool ShowClassTrackSelection
        {
            get => _showClassTrackSelection;
            set => Set(ref _showClassTrackSelection, value);
        }

        public bool IsValid
        {
            get
            {
                // False before Initialize, because _raceClassGroups is still null then, even
                // though each named check passes.
                return _validations.All(v => v.Value() == null) && _raceClassGroups != null &&
                       _raceClassGroups.All(x => x.IsValid);
            }
        }


        /// <summary>
        /// Each check returns null when the value is acceptable and a message otherwise, and
        /// returns null before Initialize.
        /// </summary>
        private Dictionary<string, Func<string>> BuildValidations()
        {
            return new Dictionary<string, Func<string>>
            {
                {
                    "EventName",
                    () =>
                    {
                        if (!_initialized)
                            return null;
                        if (string.IsNullOrWhiteSpace(EventName))
                            return "Please enter event name";
                        return null;
                    }
                },
                {
                    "ResultsEventCode",
                    () =>
                    {
                        if (!_initialized)
                            return null;

                        // A results event code is only required when publishing results.
                        if (!PublishResult)
                            return null;

                        if (string.IsNullOrWhiteSpace(ResultsEventCode))
                            return "Please enter results event code";

                        // Any characters the extension reports are listed comma-separated in the
                        // message.
                        var invalidChars = ResultsEventCode.CheckForInvalidUriCharacters().ToList();
                        if (invalidChars.Any())
                            return $"Result event code cannot contain the following character(s) {string.Join(",", invalidChars)}";
                        return null;
                    }
                },
                {
                    "SelectedTrack",
                    () =>
                    {
                        if (!_initialized)
                            return null;
                        // A track id below 1 counts as no track.
                        if (SelectedTrack == null || SelectedTrack.TrackId < 1)
                            return "Please select track";
                        return null;
                    }
                },
                {
                    "RoundNumber",
                    () =>
                    {
                        if (!_initialized)
                            return null;
                        // For a championship round, RoundNumber must parse as an integer: "3"
                        // passes, "R3" or empty fails.
                        if (IsChampRound && (string.IsNullOrWhiteSpace(RoundNumber) || !int.TryParse(RoundNumber, out _)))
                            return "Please enter round number";
                        return null;
                    }
                }
            };
        }

        /// <summary>
        /// Fixed values tell the step host this is the opening step and not the last.
        /// </summary>
        public bool IsFirstStep => true;
        public bool IsLastStep => false;

        #region IDataErrorInfo
        /// <summary>
        /// Names without a registered check report no error.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                if (!_validations.TryGetValue(columnName, out var v))
                    return null;
                return v();
            }
        }

        public string Error { get; private set; }

        #endregion
    }
}
