/*
 * Edits one track's settings and its ordered flag points, and works out whether there is anything
 * to save. OnActivate first refreshes the list of available flag points. It then either blanks the
 * form for track id 0 or loads the track, and subscribes to pushed updates for the current id.
 * Each load or update goes through UpdateState, which makes the received track the baseline that
 * CanSave compares every field against, and every editable setter re-raises CanSave. Save adds or
 * updates through the timing service client and then reloads, so the saved values become the new
 * baseline.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Model;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Command.Displays;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using Caliburn.Micro;
using Screen = Caliburn.Micro.Screen;

namespace ObriNo.UI.Modules.Settings.Tracks
{
    /// <summary>
    /// IDataErrorInfo is implemented only to flag the minimum laptime text; every other column
    /// reports no error.
    /// </summary>
    public class TrackDetailsViewModel : ScreenEx, IDataErrorInfo
    {
        private readonly ITimingServiceClient _timingServiceClient;
        private int _trackId;
        private string _circuitMap;
        private string _code;
        private bool _isNew;
        private int _length;
        /// <summary>
        /// The laptime is kept three ways: the parsed value that is compared and saved, the raw
        /// text bound to the view, and whether that text parsed.
        /// </summary>
        private TimeStamp? _minimumLaptime;
        private string _minimumLaptimeVal;
        private bool _minimumLaptimeValid;
        private string _trackName;
        /// <summary>
        /// The track as last loaded or pushed. Null means the track has not been saved yet, so
        /// CanSave needs only the required fields and Save adds instead of updating.
        /// </summary>
        private TrackInfo _originalState;
        private string _selectedGridType;
        private bool _shortcutOnFirstLap;
        /// <summary>
        /// Held so OnDeactivate can dispose it; OnActivate creates a fresh one each time.
        /// </summary>
        private IDisposable _trackChangedSubscription;
        private bool _startLineAfterLoop;

        public TrackDetailsViewModel(int trackId, ITimingServiceClient timingServiceClient)
        {
            _trackId = trackId;
            _timingServiceClient = timingServiceClient;

            // SelectedGridType is set straight from a loaded track's GridType string and compared
            // to it with plain string equality, so these values are matched exactly.
            this.GridTypes = new BindableCollection<string> { "2x2L", "2x2R", "3x2L", "3x2R", "3x3L", "3x3R" };
            // Every value of the enum, in declaration order.
            this.FlagPointTypes = new BindableCollection<FlagPointType>(Enum.GetValues(typeof(FlagPointType)).OfType<FlagPointType>());
            // FlagPoints holds the available flag points from the display settings.
            // TrackFlagPoints holds this track's placements, and each row points at one of the
            // available entries.
            this.FlagPoints = new BindableCollection<FlagPointInfo>();
            this.TrackFlagPoints = new BindableCollection<TrackFlagPointViewModel>();
        }

        public IObservableCollection<FlagPointType> FlagPointTypes { get; }
        public IObservableCollection<FlagPointInfo> FlagPoints { get; }
        public IObservableCollection<TrackFlagPointViewModel> TrackFlagPoints { get; }

        public bool IsNew
        {
            get => _isNew;
            set => Set(ref _isNew, value);
        }

        public string Code
        {
            get => _code;
            set
            {
                Set(ref _code, value);
                NotifyOfPropertyChange(nameof(CanSave));
            }
        }

        public string TrackName
        {
            get => _trackName;
            set
            {
                Set(ref _trackName, value);
                NotifyOfPropertyChange(nameof(CanSave));
            }
        }

        public int Length
        {
            get => _length;
            set
            {
                Set(ref _length, value);
                NotifyOfPropertyChange(nameof(CanSave));
            }
        }

        public IObservableCollection<string> GridTypes { get; set; }
        public string SelectedGridType
        {
            get => _selectedGridType;
            set
            {
                Set(ref _selectedGridType, value);
                NotifyOfPropertyChange(nameof(CanSave));
            }
        }

        public bool ShortcutOnFirstLap
        {
            get => _shortcutOnFirstLap;
            set
            {
                Set(ref _shortcutOnFirstLap, value);
                NotifyOfPropertyChange(nameof(CanSave));
            }
        }

        public bool StartLineAfterLoop
        {
            get => _startLineAfterLoop;
            set
            {
                Set(ref _startLineAfterLoop, value);
                NotifyOfPropertyChange(nameof(CanSave));
            }
        }

        public string MinimumLaptime
        {
            get => _minimumLaptimeVal;
            set
            {
                Set(ref _minimumLaptimeVal, value);

                // Invalid text clears the parsed value and marks it invalid, which blocks CanSave
                // and makes the indexer return its message for this column.
                var (valid, minLaptime) = TimestampParser.TryParseTimestamp(value);
                _minimumLaptimeValid = valid;
                _minimumLaptime = valid ? minLaptime : null;
                NotifyOfPropertyChange(nameof(CanSave));
            }
        }

        public string CircuitMap
        {
            get => _circuitMap;
            set
            {
                Set(ref _circuitMap, value);
                NotifyOfPropertyChange(nameof(CanSave));
            }
        }
        
        public bool CanSave
        {
            get
            {
                // The required fields are a non-blank name and code, a selected grid, a length
                // above zero and a laptime that parsed. If any is missing, nothing can be saved.
                if (!string.IsNullOrWhiteSpace(TrackName)
                    && !string.IsNullOrWhiteSpace(Code)
                    && SelectedGridType != null
                    && Length > 0
                    && _minimumLaptimeValid)
                {
                    // A new track has nothing to compare against, so valid input alone is enough.
                    if (_originalState == null)
                        return true;

                    // Save is allowed only if something differs from the baseline. For example,
                    // renaming a track and then typing the old name back makes CanSave false
                    // again. Flag points are compared pair by pair on id, chosen flag point id,
                    // type, sequence and timing sector, so an unselected row never matches a
                    // stored id.
                    return TrackName != _originalState.Name
                           || Code != _originalState.Code
                           || Length != _originalState.Length
                           || SelectedGridType != _originalState.GridType
                           || ShortcutOnFirstLap != _originalState.ShortcutOnFirstLap
                           || StartLineAfterLoop != _originalState.StartLineAfterLoop
                           || _minimumLaptime != _originalState.MinimumLaptime
                           || CircuitMap != _originalState.CircuitMap
                           || !_originalState.FlagPoints.SequenceEquivalent(TrackFlagPoints, (x, y)
                               => x.Id == y.Id
                                  && x.FlagPointId == y.SelectedFlagPoint?.Id
                                  && x.FlagPointType == y.FlagPointType
                                  && x.Sequence == y.Sequence
                                  && x.TimingSector == y.TimingSector);
                }

                return false;
            }
        }

        /// <summary>
        /// WPF queries this per bound column. A null return means no error for that column.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                if (columnName == nameof(MinimumLaptime) && !_minimumLaptimeValid)
                    return
                        "Minimum laptime is not valid.  Plese enter m:ss, ss, ss.nnn where m=minutes, s=seconds and n=miliseconds";

                return null;
            }
        }

        /// <summary>
        /// No object-level error is reported.
        /// </summary>
        public string Error => null;

        protected override async void OnActivate()
        {
            // Cleared before loading so an invalid entry left from an earlier activation does not
            // block saving.
            _minimumLaptimeValid = true;
            // This must run before LoadTrack, because UpdateState looks up each track flag point
            // in FlagPoints by id; a point not found there is shown with no selection.
            await LoadFlagPoints();

            // Id 0 means a new track. Every field is reset through its setter so the bindings and
            // CanSave refresh, and the null baseline makes Save add.
            if (_trackId == 0)
            {
                _originalState = null;
                IsNew = true;
                Code = string.Empty;
                TrackName = string.Empty;
                Length = 0;
                SelectedGridType = null;
                ShortcutOnFirstLap = false;
                StartLineAfterLoop = false;
                MinimumLaptime = string.Empty;
                CircuitMap = string.Empty;
                TrackFlagPoints.Clear();
            }
            else
            {
                await LoadTrack();
            }

            // The filter reads the _trackId field each time it runs, so after Save assigns a new
            // track's id, updates for that id also pass. A pushed update replaces the baseline and
            // every field, discarding unsaved edits.
            _trackChangedSubscription = _timingServiceClient.TrackUpdated
                .Where(x => x.TrackId == _trackId)
                .Subscribe(x =>
                {
                    UpdateState(x.NewTrackInfo);
                });

            base.OnActivate();
        }

        private async Task LoadTrack()
        {
            // On failure the fields and baseline stay as they were.
            var response = await _timingServiceClient.GetTrack(_trackId);
            if (response.Success)
            {
                UpdateState(response.Track);
            }
        }

        public void AddFlagPoint()
        {
            // The next sequence is the highest existing one plus one. For sequences 1, 2 and 5 it
            // gives 6; with no rows FirstOrDefault yields 0, so it gives 1.
            int nextSequence = TrackFlagPoints.OrderByDescending(x => x.Sequence).Select(x => x.Sequence)
                .FirstOrDefault() + 1;
            // A new row has id 0, no flag point chosen, type Light and timing sector 0. It
            // receives this view model's change and delete callbacks.
            TrackFlagPoints.Add(new TrackFlagPointViewModel(0, nextSequence, null, FlagPointType.Light, 0,
                FlagPointChanged,
                DeleteFlagPoint));
            NotifyOfPropertyChange(nameof(CanSave));
        }

        /// <summary>
        /// Given to every row as its change callback; any change only needs CanSave re-evaluated.
        /// </summary>
        private void FlagPointChanged(TrackFlagPointViewModel flagPoint)
        {
            NotifyOfPropertyChange(nameof(CanSave));
        }

        /// <summary>
        /// Removal raises CanSave here.
        /// </summary>
        private void DeleteFlagPoint(TrackFlagPointViewModel flagPoint)
        {
            TrackFlagPoints.Remove(flagPoint);
            NotifyOfPropertyChange(nameof(CanSave));
        }

        private async Task LoadFlagPoints()
        {
            try
            {
                // load list of flag points
                var response = await _timingServiceClient.GetDisplaySettings();
                if (response.Success)
                {
                    // A null list is treated as empty, so every existing entry is removed below.
                    FlagPointInfo[] clone = response.DisplaySettings.FlagPoints ?? new FlagPointInfo[0];

                    //clear out old entries
                    for (int i = FlagPoints.Count - 1; i >= 0; i--)
                    {
                        // Walking backwards keeps RemoveAt from shifting indices that have not
                        // been visited yet.
                        if (clone.All(x => x.Id != FlagPoints[i].Id))
                        {
                            FlagPoints.RemoveAt(i);
                        }
                    }

                    //add any new entries
                    foreach (var fp in clone)
                    {
                        var match = FlagPoints.FirstOrDefault(x => x.Id == fp.Id);
                        if (match != null)
                        {
                            // Known entries are updated in place rather than replaced, so rows
                            // already pointing at them keep the same object.
                            match.Name = fp.Name;
                            match.SafetyLightId = fp.SafetyLightId;
                        }
                        else
                        {
                            FlagPoints.Add(fp);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // prevent errors on startup causing lockup
            }
        }

        private void UpdateState(TrackInfo track)
        {
            // Set first so the CanSave re-evaluations raised by the setters below compare against
            // this track.
            _originalState = track;

            IsNew = track.TrackId == 0;
            Code = track.Code;
            TrackName = track.Name;
            Length = track.Length;
            SelectedGridType = track.GridType;
            ShortcutOnFirstLap = track.ShortcutOnFirstLap;
            StartLineAfterLoop = track.StartLineAfterLoop;
            CircuitMap = track.CircuitMap;

            // Rows are rebuilt, not merged. Each one takes its selection from FlagPoints by
            // FlagPointId, so an id missing there gives a null selection.
            TrackFlagPoints.Clear();
            TrackFlagPoints.AddRange(track.FlagPoints.Select(fp
                => new TrackFlagPointViewModel(
                    fp.Id,
                    fp.Sequence,
                    FlagPoints.FirstOrDefault(x => x.Id == fp.FlagPointId),
                    fp.FlagPointType,
                    fp.TimingSector,
                    FlagPointChanged,
                    DeleteFlagPoint)));

            // The backing fields are set directly instead of going through the MinimumLaptime
            // setter, so the loaded value is kept as is rather than re-parsed from its string
            // form. A single notification then refreshes the text box.
            _minimumLaptime = track.MinimumLaptime;
            _minimumLaptimeVal = track.MinimumLaptime.HasValue ? track.MinimumLaptime.ToString() : string.Empty;
            _minimumLaptimeValid = true;
            NotifyOfPropertyChange(nameof(MinimumLaptime));
        }

        protected override void OnDeactivate(bool close)
        {
            base.OnDeactivate(close);

            // Stops pushed updates while the screen is inactive; OnActivate subscribes again.
            _trackChangedSubscription?.SafeDispose();
            _trackChangedSubscription = null;
        }

        public async void Save()
        {
            try
            {
                // Rows become transfer objects. A row with no flag point chosen is sent with
                // FlagPointId 0.
                var flagPoints = TrackFlagPoints.Select(fp => new TrackFlagPointInfo()
                {
                    Id = fp.Id,
                    Sequence = fp.Sequence,
                    FlagPointId = fp.SelectedFlagPoint?.Id ?? 0,
                    FlagPointType = fp.FlagPointType,
                    TimingSector = fp.TimingSector
                }).ToArray();

                bool success;
                // With no baseline the track is added, and its returned id is stored so the reload
                // and the update filter use it.
                if (_originalState == null)
                {
                    var added = await _timingServiceClient.AddTrack(Code, TrackName, Length, SelectedGridType,
                            ShortcutOnFirstLap, StartLineAfterLoop, _minimumLaptime, CircuitMap,
                            flagPoints);
                    success = added.Success;
                    _trackId = added.TrackId;
                }
                else
                {
                    success = (await _timingServiceClient.UpdateTrack(_trackId, Code, TrackName, Length, SelectedGridType,
                            ShortcutOnFirstLap, StartLineAfterLoop, _minimumLaptime, CircuitMap,
                            flagPoints)).Success;
                }

                if (success)
                {
                    // Reloads so the saved track becomes the new baseline and CanSave turns false;
                    // a newly added track is loaded by the id it was added under.
                    await LoadTrack();
                    NotifyOfPropertyChange(nameof(CanSave));
                }
            }
            catch (Exception e)
            {
                // don't care, just wont be saved
            }
        }
    }
}
