/*
 * Backs an editor for the stored lap records of one class at one track, alongside a list of
 * candidate best laps fetched from the timing service. Initialize stores the track, class and
 * sub-class identifiers, fills Records sorted by lap time, and then loads BestLaps. Archive,
 * AddLapAsRecord and IgnoreBestLap reuse those stored identifiers. The edit fields CurrentDateSet,
 * CurrentLapTime and CurrentSetBy are copied from SelectedRecord and compared against it to decide
 * whether saving is allowed. A single dictionary of validation delegates serves CanSave, Validate
 * and the IDataErrorInfo indexer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using ObriNo.Core.Model;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using Caliburn.Micro;

namespace ObriNo.UI.Modules.Records
{
    public class ClassTrackRecordsViewModel : NotifyObject, IDataErrorInfo
    {
        private readonly ITimingServiceClient _timingServiceClient;
        private string _className;
        private TrackRecordViewModel _selectedRecord;
        private string _currentSetBy;
        private string _currentLapTime;
        private DateTime _currentDateSet;
        /// <summary>
        /// Maps a property name to a delegate that returns an error message, or null when the value
        /// is valid. It is read by the indexer, CanSave and Validate.
        /// </summary>
        private readonly Dictionary<string, Func<string>> _validations;

        /// <summary>
        /// Caches the result of parsing CurrentLapTime in its setter, so the validation delegate
        /// does not parse the text again.
        /// </summary>
        private bool _currentLaptimeValid;

        private int _trackId;
        private int _classId;

        private string _subClass;

        private bool _allowSubClassLapRecords;
        private string _errorMessage;
        private DateTime? _archiveToDate;
        private string _archiveMessage;
        private bool _isArchiving;

        public ClassTrackRecordsViewModel(ITimingServiceClient timingServiceClient)
        {
            _timingServiceClient = timingServiceClient;
            _validations = BuildValidations();
            this.Records = new BindableCollection<TrackRecordViewModel>();
            BestLaps = new BindableCollection<BestLaptimeInfo>();
        }

        public string Key { get; private set; }

        public string ClassName
        {
            get { return _className; }
            private set { Set(ref _className, value, nameof(ClassName)); }
        }
        
        public IObservableCollection<TrackRecordViewModel> Records { get; private set; }
        public IObservableCollection<BestLaptimeInfo> BestLaps { get; private set; }
        
        public TrackRecordViewModel SelectedRecord
        {
            get { return _selectedRecord; }
            set
            {
                // A null selection is replaced by a blank record dated today with TrackRecordId 0.
                // Save treats that record as new and CanDelete rejects it, and the replacement
                // keeps SelectedRecord non-null for CanSave.
                var selected = value ?? new TrackRecordViewModel {WhenSet = DateTime.Today};
                Set(ref _selectedRecord, selected, nameof(SelectedRecord));
                // Copying the record into the edit fields makes them equal to the selection, so
                // CanSave stays false until a field is edited.
                CurrentDateSet = selected.WhenSet;
                CurrentLapTime = selected.LapTimeValue;
                CurrentSetBy = selected.CompetitorName;

                // CanDelete depends on the selection rather than the edit fields, so it is
                // notified here; the edit field setters notify CanSave themselves.
                NotifyOfPropertyChange(nameof(CanDelete));
            }
        }

        public DateTime CurrentDateSet
        {
            get { return _currentDateSet; }
            set
            {
                Set(ref _currentDateSet, value, nameof(CurrentDateSet));
                NotifyOfPropertyChange(nameof(CanSave));
            }
        }

        public string CurrentLapTime
        {
            get { return _currentLapTime; }
            set
            {
                // Blank text is invalid without parsing. Otherwise Item1 of the parser's tuple
                // says whether the text is a valid timestamp, and Item2 holds the nullable parsed
                // value that Save uses.
                if (string.IsNullOrWhiteSpace(value))
                {
                    _currentLaptimeValid = false;
                }
                else
                {
                    var parsed = TimestampParser.TryParseTimestamp(value);
                    _currentLaptimeValid = parsed.Item1;
                }

                // The validity flag is updated before the notifications, so CanSave and the
                // indexer read the new state when they re-query.
                _currentLapTime = value;
                NotifyOfPropertyChange(nameof(CurrentLapTime));
                NotifyOfPropertyChange(nameof(CanSave));
            }
        }

        public string CurrentSetBy
        {
            get { return _currentSetBy; }
            set
            {
                Set(ref _currentSetBy, value, nameof(CurrentSetBy));
                NotifyOfPropertyChange(nameof(CanSave));
            }
        }

        public DateTime? ArchiveToDate
        {
            get { return _archiveToDate; }
            set
            {
                Set(ref _archiveToDate, value, nameof(ArchiveToDate));
                NotifyOfPropertyChange(nameof(CanArchive));
            }
        }

        public string ArchiveMessage
        {
            get { return _archiveMessage; }
            set { Set(ref _archiveMessage, value, nameof(ArchiveMessage)); }
        }

        public bool IsArchiving
        {
            get { return _isArchiving; }
            set
            {
                Set(ref _isArchiving, value, nameof(IsArchiving));
                NotifyOfPropertyChange(nameof(CanArchive));
            }
        }

        /// <summary>
        /// Archiving needs a date and is blocked while a request is running. The ArchiveToDate and
        /// IsArchiving setters notify this property so bound actions refresh.
        /// </summary>
        public bool CanArchive
        {
            get { return ArchiveToDate.HasValue && !IsArchiving; }
        }

        public async Task Archive()
        {
            try
            {
                // Setting IsArchiving first turns CanArchive false so a second archive cannot
                // start. The finally block resets it after success, failure or an exception.
                IsArchiving = true;
                ArchiveMessage = "Archiving, please wait...";
                // ArchiveToDate.Value relies on CanArchive. Calling Archive with no date throws
                // InvalidOperationException, which the catch turns into ArchiveMessage.
                var res = await _timingServiceClient.ArchiveTrackRecords(_trackId, _classId, _subClass, _allowSubClassLapRecords, ArchiveToDate.Value);
                if (res.Success)
                {
                    ArchiveMessage = null;
                    await LoadBestLaps(_trackId, _classId, _subClass);
                }
                else
                {
                    ArchiveMessage = $"Archiving failed.  Error: {res.Error}";
                }
            }
            catch (Exception e)
            {
                ArchiveMessage = $"Archiving failed.  Error: {e.Message}";
            }
            finally
            {
                IsArchiving = false;
            }
        }

        /// <summary>
        /// The identifiers are stored before UpdateRecords and LoadBestLaps run, and the later
        /// service commands reuse them.
        /// </summary>
        public async Task Initialize(string key, int trackId, int classId, string subClass, string className, bool allowSubClassLapRecords,  TrackRecordInfo[] records)
        {
            Key = key;
            _trackId = trackId;
            _classId = classId;
            _subClass = subClass;
            _allowSubClassLapRecords = allowSubClassLapRecords;

            ClassName = className;
            // The field is cleared directly, without notification, so UpdateRecords sees no
            // previous selection and picks the first, fastest record instead of matching one from
            // an earlier class.
            _selectedRecord = null;

            UpdateRecords(records);

            await LoadBestLaps(trackId, classId, subClass);
        }

        public void UpdateRecords(TrackRecordInfo[] records)
        {
            var currentSelection = SelectedRecord;
            this.Records.Clear();
            // Records are rebuilt sorted ascending by LapTime, so the fastest record comes first.
            this.Records.AddRange(records.OrderBy(x => x.LapTime).Select(CreateTrackRecordViewModel));

            // With no prior selection the predicate is true for every item, so the first record is
            // chosen. Otherwise the record with the same id is reselected; for example, a
            // selection of id 7 stays on id 7 after a refresh. If that id is gone, or the previous
            // selection was the blank id-0 record, a new blank record is used.
            var selected = Records.FirstOrDefault(x => currentSelection == null || x.TrackRecordId == currentSelection.TrackRecordId);
            if (selected == null)
            {
                selected = new TrackRecordViewModel {WhenSet = DateTime.Today};
            }

            // Assigning through the property copies the selection into the edit fields and
            // refreshes CanDelete.
            SelectedRecord = selected;
        }

        private async Task LoadBestLaps(int trackId, int classId, string subClass)
        {
            try
            {
                // The list is cleared before the request, so it stays empty if the call fails or
                // throws. Exceptions are swallowed here.
                BestLaps.Clear();

                var res = await _timingServiceClient.GetBestLaptimes(trackId, classId, subClass);
                if (res.Success)
                {
                    BestLaps.AddRange(res.BestLaps);
                }
            }
            catch (Exception)
            {
            }
        }

        private static TrackRecordViewModel CreateTrackRecordViewModel(TrackRecordInfo x)
        {
            return new TrackRecordViewModel
                {
                    TrackRecordId = x.TrackRecordId,
                    CompetitorName = x.CompetitorName,
                    LapTime = x.LapTime,
                    WhenSet = x.WhenSet
                };
        }

        /// <summary>
        /// Each delegate reads the current property state when it is invoked, not when it is built,
        /// so the dictionary created once in the constructor stays current. The lap time rule uses
        /// the flag cached by the CurrentLapTime setter.
        /// </summary>
        private Dictionary<string, Func<string>> BuildValidations()
        {
            return new Dictionary<string, Func<string>>
                {
                    {nameof(CurrentSetBy), () => !string.IsNullOrWhiteSpace(CurrentSetBy) ? null : "Please enter competitor name"},
                    {nameof(CurrentLapTime), () => _currentLaptimeValid ? null : "Please enter a valid laptime (m:ss.nnn or ss.nnn where m=minutes, s=seconds and n=miliseconds)"}
                };
        }

        public async Task Save()
        {
            try
            {
                ErrorMessage = null;

                // Item2.Value below depends on CanSave having required a valid lap time. A null
                // Item2 would throw, and the catch reports that through ErrorMessage.
                var currentLapTime = TimestampParser.TryParseTimestamp(CurrentLapTime);

                // Id 0 marks the blank record from AddNewRecord or a null selection, so it is
                // added; any other id is updated in place.
                if (SelectedRecord.TrackRecordId == 0)
                {
                    // The added record is not inserted into Records here. It appears once
                    // UpdateRecords is called with new data.
                    var result = await _timingServiceClient.AddTrackRecord(_trackId, _classId, _subClass, CurrentDateSet, currentLapTime.Item2.Value, CurrentSetBy);

                    if (!result.Success)
                    {
                        ErrorMessage = "Unable to save record: " + result.Error;
                    }
                }
                else
                {
                    var result = await _timingServiceClient.UpdateTrackRecord(SelectedRecord.TrackRecordId, CurrentDateSet, currentLapTime.Item2.Value, CurrentSetBy);

                    if (result.Success)
                    {
                        // The list item is updated from the copy the server returns rather than
                        // from the edit fields, so it shows what was stored.
                        var matchingRecord = Records.FirstOrDefault(x => x.TrackRecordId == result.UpdatedRecord.TrackRecordId);
                        if (matchingRecord != null)
                        {
                            matchingRecord.CompetitorName = result.UpdatedRecord.CompetitorName;
                            matchingRecord.LapTime = result.UpdatedRecord.LapTime;
                            matchingRecord.WhenSet = result.UpdatedRecord.WhenSet;
                        }
                    }
                    else
                    {
                        ErrorMessage = "Unable to save record: " + result.Error;
                    }
                }

                // The saved record's values may now match the edit fields, so both availability
                // flags are re-evaluated.
                NotifyOfPropertyChange(nameof(CanSave));
                NotifyOfPropertyChange(nameof(CanDelete));
            }
            catch (Exception e)
            {
                ErrorMessage = "Unable to save record: " + e.Message;
            }
        }

        public string ErrorMessage
        {
            get { return _errorMessage; }
            set { Set(ref _errorMessage, value, nameof(ErrorMessage)); }
        }

        /// <summary>
        /// Saving requires every validation delegate to return null and at least one edit field to
        /// differ from SelectedRecord. For example, retyping a record's existing lap time leaves
        /// CanSave false. SelectedRecord must already be set, which the SelectedRecord setter
        /// ensures.
        /// </summary>
        public bool CanSave
        {
            get { return _validations.All(v => v.Value() == null) && (CurrentDateSet != SelectedRecord.WhenSet || CurrentLapTime != SelectedRecord.LapTimeValue || CurrentSetBy != SelectedRecord.CompetitorName); }
        }

        /// <summary>
        /// Failures reported by the service set ErrorMessage, but exceptions are swallowed without
        /// any message.
        /// </summary>
        public async Task Delete()
        {
            try
            {
                // The id is captured before the await, so the removal targets the deleted record
                // even if the selection changes meanwhile.
                var recordId = SelectedRecord.TrackRecordId;
                var response = await _timingServiceClient.DeleteTrackRecord(recordId);

                if (response.Success)
                {
                    var record = Records.FirstOrDefault(r => r.TrackRecordId == recordId);

                    if (record != null)
                    {
                        Records.Remove(record);
                    }
                }
                else
                {
                    ErrorMessage = "Failed to delete record: " + response.Error;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Only records stored by the service have positive ids; the blank record has 0, so it
        /// cannot be deleted. This reads the field directly, so a selection must have been set
        /// first.
        /// </summary>
        public bool CanDelete
        {
            get { return _selectedRecord.TrackRecordId > 0; }
        }

        public void AddNewRecord()
        {
            // Passing null through the setter creates the blank id-0 record dated today and clears
            // the edit fields.
            SelectedRecord = null;
        }

        /// <summary>
        /// Asks the service to accept the lap as a record, identified by session and competitor
        /// ids. On success only BestLaps is reloaded, not Records. Exceptions are swallowed.
        /// </summary>
        public async Task AddLapAsRecord(BestLaptimeInfo lap)
        {
            try
            {
                var response = await _timingServiceClient.AcceptTrackRecord(lap.SessionId, lap.RaceCompetitorId);

                if (response.Success)
                {
                    await LoadBestLaps(_trackId, _classId, _subClass);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Follows the same flow as AddLapAsRecord, but tells the service to ignore the lap.
        /// </summary>
        public async Task IgnoreBestLap(BestLaptimeInfo lap)
        {
            try
            {
                var response = await _timingServiceClient.IgnoreTrackRecord(lap.SessionId, lap.RaceCompetitorId);

                if (response.Success)
                {
                    await LoadBestLaps(_trackId, _classId, _subClass);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// This is the object-level error for IDataErrorInfo. This class never assigns it, so it is
        /// always null.
        /// </summary>
        public string Error { get; private set; }

        /// <summary>
        /// Properties without a delegate, such as CurrentDateSet, always report no error to binding
        /// validation.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                if (!_validations.TryGetValue(columnName, out var validation))
                {
                    return null;
                }
                return validation();
            }
        }

        /// <summary>
        /// Raises a change notification for each failing property so bound controls re-query the
        /// indexer and show its message. Returns true only when no delegate fails.
        /// </summary>
        public bool Validate()
        {
            var invalidFields = _validations.Select(x => new {Property = x.Key, Error = x.Value()}).Where(x => x.Error != null).ToList();
            foreach (var invalidField in invalidFields)
            {
                NotifyOfPropertyChange(invalidField.Property);
            }

            return invalidFields.Count == 0;
        }

        /// <summary>
        /// A bindable row for one record; TrackRecordId 0 marks a record not yet stored.
        /// </summary>
        public class TrackRecordViewModel : NotifyObject
        {
            private string _competitorName;
            private DateTime _whenSet;
            private TimeStamp _lapTime;
            private int _trackRecordId;

            public int TrackRecordId
            {
                get { return _trackRecordId; }
                set { Set(ref _trackRecordId, value, nameof(TrackRecordId)); }
            }

            public string CompetitorName
            {
                get { return _competitorName; }
                set { Set(ref _competitorName, value, nameof(CompetitorName)); }
            }

            public DateTime WhenSet
            {
                get { return _whenSet; }
                set { Set(ref _whenSet, value, nameof(WhenSet)); }
            }

            public TimeStamp LapTime
            {
                get { return _lapTime; }
                // LapTimeValue is derived from LapTime, so it is notified too. This lets the
                // comparison in CanSave see updates made by Save.
                set
                {
                    _lapTime = value;
                    NotifyOfPropertyChange(nameof(LapTime));
                    NotifyOfPropertyChange(nameof(LapTimeValue));
                }
            }

            public string LapTimeValue
            {
                // A lap time equal to TimeStamp.Zero is shown as empty text instead of being
                // formatted.
                get { return LapTime == TimeStamp.Zero ? string.Empty : LapTime.ToString(); }
            }
        }
    }
}
