/*
 * Show resets the flyout for one event, loads that event's sessions and merges as check items, and
 * works out the select-all box from them. UploadResults and SaveUploadFile both send the ticked
 * ids, split by type through SelectedIds, together with the event's date, name, code and list
 * flag. UploadResults sends the results to the service and listens for progress. SaveUploadFile
 * gets the upload back as bytes and writes them wherever the user chooses. The _uploading field,
 * switched through SetUploading, disables both commands while either one runs, and OnUploadStatus
 * routes each progress state to one of the three message properties.
 */
using System;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using ObriNo.Core.Enums;
using ObriNo.UI.CommonViewModels;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using Caliburn.Micro;
using MahApps.Metro.Controls;

namespace ObriNo.UI.Modules.Events
{
    /// <summary>
    /// Flyout that publishes an event's results: the user ticks the sessions and merges to show on
    /// the results site, then uploads them or saves the upload as a file. The upload's progress
    /// comes back as result upload status notices, shown in the message lines.
    /// </summary>
    public class UploadResultFlyoutViewModel : FlyoutBaseViewModel, IUploadResultFlyoutViewModel
    {
        private readonly ITimingServiceClient _timingServiceClient;
        private int _eventId;
        private DateTime _eventDate;
        private string _eventName;
        private string _eventCode;
        private bool _showInWebsiteEventList;
        private bool _selectDeselctAll;
        /// <summary>
        /// Set only by Show, and read only by CanUploadResults.
        /// </summary>
        private bool _resultPublishEnabled;
        /// <summary>
        /// True while an upload or a save is running. The command guards read it, so it changes
        /// only through SetUploading.
        /// </summary>
        private bool _uploading;
        private string _message;
        private string _gklUploadMessage;
        private string _ukartUploadMessage;

        public UploadResultFlyoutViewModel(ITimingServiceClient timingServiceClient)
            : base("UploadResult", "Upload results", Position.Left)
        {
            _timingServiceClient = timingServiceClient;
            Sessions = new BindableCollection<CheckedSelectionItem<SessionListInfo>>();
        }

        public IObservableCollection<CheckedSelectionItem<SessionListInfo>> Sessions { get; }

        public DateTime EventDate
        {
            get => _eventDate;
            set => Set(ref _eventDate, value);
        }

        public string EventName
        {
            get => _eventName;
            set => Set(ref _eventName, value);
        }

        public string EventCode
        {
            get => _eventCode;
            set => Set(ref _eventCode, value);
        }

        public bool ShowInWebsiteEventList
        {
            get => _showInWebsiteEventList;
            set => Set(ref _showInWebsiteEventList, value);
        }

        public bool SelectDeselctAll
        {
            get => _selectDeselctAll;
            set
            {
                // Pushes the new value onto every session row, so ticking the box ticks all of
                // them and unticking clears all of them.
                Set(ref _selectDeselctAll, value);

                foreach (var s in Sessions)
                    s.Selected = value;
            }
        }

        public string Message
        {
            get => _message;
            set => Set(ref _message, value);
        }

        /// <summary>
        /// Progress of the forwarding that follows the main upload when the export is enabled (the
        /// service's TKZ states).
        /// </summary>
        public string GklUploadMessage
        {
            get => _gklUploadMessage;
            set => Set(ref _gklUploadMessage, value);
        }

        public string UkartUploadMessage
        {
            get => _ukartUploadMessage;
            set => Set(ref _ukartUploadMessage, value);
        }

        /// <summary>
        /// Uploading needs the promoter's results site; saving the upload as a file does not.
        /// </summary>
        public bool CanUploadResults => _resultPublishEnabled && !_uploading;

        public bool CanSaveUploadFile => !_uploading;

        public async Task Show(int eventId, DateTime eventDate, string eventName, string resultsEventCode, bool resultPublishEnabled, DateTime? eventInfoLastWebUpload, bool showInWebsiteEventList)
        {
            _eventId = eventId;
            _resultPublishEnabled = resultPublishEnabled;
            EventDate = eventDate;
            EventName = eventName;
            EventCode = resultsEventCode;
            ShowInWebsiteEventList = showInWebsiteEventList;
            // Cleared so that forwarding states left from the previous event are not shown.
            GklUploadMessage = null;
            UkartUploadMessage = null;
            // The upload time is kept in UTC.
            Message = eventInfoLastWebUpload.HasValue
                ? $"Last uploaded {eventInfoLastWebUpload.Value.ToLocalTime():g}"
                : "Results not uploaded yet";

            // The sessions must be loaded before the select-all state is computed, because that
            // state is read from them.
            await LoadSessions(eventId);
            // Assigned to the field so the setter does not overwrite every session's tick.
            _selectDeselctAll = Sessions.Any() && Sessions.All(s => s.Selected);
            // The field write raises no change notification, so the box is refreshed here. For
            // example, three ticked rows give true, while one row whose web results are disabled
            // gives false. With no rows, the Any check gives false, because All would be true on
            // an empty list.
            NotifyOfPropertyChange(nameof(SelectDeselctAll));
            // CanUploadResults reads a plain field set above, so its change has to be announced
            // here.
            NotifyOfPropertyChange(nameof(CanUploadResults));
            IsOpen = true;
        }

        /// <summary>
        /// Sessions is replaced only on a successful reply. On a failed reply or an exception, the
        /// list is left as it was.
        /// </summary>
        private async Task LoadSessions(int eventId)
        {
            try
            {
                var result = await _timingServiceClient.GetEventSessionList(eventId);
                if (result.Success)
                {
                    Sessions.Clear();
                    // Breaks carry no results; sessions and merges start ticked unless their
                    // results were taken off the website.
                    Sessions.AddRange(result.Sessions.Where(s => s.Type == SessionListTypeInfo.Session || s.Type == SessionListTypeInfo.Merge).Select(s =>
                        new CheckedSelectionItem<SessionListInfo>
                        {
                            Id = s.Id,
                            Item = s,
                            Name = s.FullName ?? s.Name,
                            Selected = !s.DisableWebResults
                        }));
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The code the service gives the results of a new event: its id.
        /// </summary>
        public void GenerateEventCode()
        {
            // For example, event 1234 gets the code "1234".
            EventCode = _eventId.ToString();
        }

        public async Task UploadResults()
        {
            // Disables both commands until the end of the method, on both the success and the
            // failure path.
            SetUploading(true);
            Message = "Uploading results";
            // Cleared so that only this upload's forwarding states appear.
            GklUploadMessage = null;
            UkartUploadMessage = null;

            // The id ties the service's progress notices to this upload.
            var uploadId = Guid.NewGuid();
            // The using block disposes the subscription once the call returns or throws, so
            // notices that arrive later are not shown.
            using (_timingServiceClient.ResultUploadStatus.Where(s => s.UploadId == uploadId).Subscribe(OnUploadStatus))
            {
                try
                {
                    var response = await _timingServiceClient.UploadResult(_eventId, EventDate, EventName, EventCode,
                        SelectedIds(SessionListTypeInfo.Session), SelectedIds(SessionListTypeInfo.Merge), ShowInWebsiteEventList, uploadId);

                    // Overwrites whatever progress text OnUploadStatus last set. When the reply
                    // carries no upload time, the current UTC time is used. The time is converted
                    // to local time for display.
                    Message = response.Success
                        ? $"Last uploaded {(response.LastUpload ?? DateTime.UtcNow).ToLocalTime():g}"
                        : "Upload failed, please retry. Error " + response.Error;
                }
                catch (Exception ex)
                {
                    // Exceptions from the call land here and are shown the same way as a failed
                    // reply.
                    Message = "Upload failed, please retry. Error " + ex.Message;
                }
            }

            SetUploading(false);
        }

        /// <summary>
        /// Unlike UploadResults, this uses no upload id and does not listen for progress.
        /// </summary>
        public async Task SaveUploadFile()
        {
            SetUploading(true);
            try
            {
                var response = await _timingServiceClient.SaveUploadResultFile(_eventId, EventDate, EventName, EventCode,
                    SelectedIds(SessionListTypeInfo.Session), SelectedIds(SessionListTypeInfo.Merge), ShowInWebsiteEventList);

                // A reply that reports success but carries no bytes is also treated as a failure.
                if (!response.Success || response.FileData == null)
                {
                    Message = "Save failed, please retry. Error " + response.Error;
                }
                else
                {
                    var dialog = new Microsoft.Win32.SaveFileDialog
                    {
                        FileName = (EventCode ?? _eventId.ToString()) + ".json.gz",
                        Filter = "Result upload|*.gz"
                    };

                    // If the dialog is cancelled, nothing is written and the message stays as it
                    // was.
                    if (dialog.ShowDialog() == true)
                    {
                        File.WriteAllBytes(dialog.FileName, response.FileData);
                        Message = "Save complete";
                    }
                }
            }
            catch (Exception ex)
            {
                // Also catches errors from writing the file.
                Message = "Save failed, please retry. Error " + ex.Message;
            }

            SetUploading(false);
        }

        /// <summary>
        /// Returns the ticked ids of one type. For example, rows 3 (a ticked session), 4 (a ticked
        /// merge) and 5 (an unticked session) give [3] for sessions and [4] for merges.
        /// </summary>
        private int[] SelectedIds(SessionListTypeInfo type)
        {
            return Sessions.Where(s => s.Selected && s.Item.Type == type).Select(s => s.Id).ToArray();
        }

        /// <summary>
        /// Both command guards read _uploading, a plain field, so each change must raise both
        /// notifications.
        /// </summary>
        private void SetUploading(bool uploading)
        {
            _uploading = uploading;
            NotifyOfPropertyChange(nameof(CanUploadResults));
            NotifyOfPropertyChange(nameof(CanSaveUploadFile));
        }

        private void OnUploadStatus(ResultUploadStatus status)
        {
            // The main upload states go to Message, the UKart states go to UkartUploadMessage, and
            // the TKZ states go to GklUploadMessage. Any other state is ignored.
            switch (status.State)
            {
                case ResultUploadState.Compiling:
                    Message = "Compiling results";
                    break;
                case ResultUploadState.Uploaded:
                    Message = "Results uploaded";
                    break;
                case ResultUploadState.Failed:
                    Message = "Upload failed: " + status.Message;
                    break;
                case ResultUploadState.UkartQueued:
                    UkartUploadMessage = "UKart upload queued";
                    break;
                case ResultUploadState.UkartUploaded:
                    UkartUploadMessage = "Uploaded to UKart";
                    break;
                case ResultUploadState.UkartFailed:
                    UkartUploadMessage = "UKart upload failed: " + status.Message;
                    break;
                case ResultUploadState.TkzQueued:
                    GklUploadMessage = "Export upload queued";
                    break;
                case ResultUploadState.TkzUploaded:
                    GklUploadMessage = "Export uploaded";
                    break;
                case ResultUploadState.TkzFailed:
                    GklUploadMessage = "Export upload failed: " + status.Message;
                    break;
            }
        }
    }
}
