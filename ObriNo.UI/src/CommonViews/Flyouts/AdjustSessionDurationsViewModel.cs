/*
 * Drives a left-side flyout for editing the durations of an event's competition sessions. It shows
 * one row per session, plus one row per session type that can push a duration to every
 * not-yet-started session of that type. Show opens the flyout and loads the rows through
 * ReloadSessions. Save calls ReloadSessions again after a successful save, so each row's original
 * duration then matches what was stored. CanClose returns a pending task while there are unsaved
 * changes, and the overlay's ExitApplyChanges or ExitDiscardChanges completes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ObriNo.Core.Model;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using Caliburn.Micro;
using MahApps.Metro.Controls;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public class AdjustSessionDurationsViewModel : FlyoutBaseViewModel, IAdjustSessionDurationsViewModel
    {
        private readonly ITimingServiceClient _timingServiceClient;
        /// <summary>
        /// Created fresh by each CanClose call and completed either there or by one of the two exit
        /// commands.
        /// </summary>
        private TaskCompletionSource<bool> _confirmExitActionTask;
        private string _errorMessage;
        private int _eventId;
        private bool _showLoadingMessage;
        private bool _showOverlay;

        public AdjustSessionDurationsViewModel(ITimingServiceClient timingServiceClient) : base("AdjSesDurations", "Adjust durations", Position.Left)
        {
            _timingServiceClient = timingServiceClient;
            Sessions = new BindableCollection<SessionDurationViewModel>();
            SessionTypeDurations = new BindableCollection<SessionTypeDurationViewModel>();
        }

        public IObservableCollection<SessionDurationViewModel> Sessions { get; }

        public IObservableCollection<SessionTypeDurationViewModel> SessionTypeDurations { get; }

        public bool ShowLoadingMessage
        {
            get { return _showLoadingMessage; }
            set { Set(ref _showLoadingMessage, value); }
        }

        public string ErrorMessage
        {
            get { return _errorMessage; }
            set
            {
                Set(ref _errorMessage, value);
                // ShowErrorMessage is computed from ErrorMessage, so its change notification has
                // to be raised here by hand.
                NotifyOfPropertyChange(nameof(ShowErrorMessage));
            }
        }

        /// <summary>
        /// Recomputed on every read from the session rows only; a type row's duration counts only
        /// once it has been pushed into sessions.
        /// </summary>
        public bool HasChanges => Sessions.Any(x => x.HasChanges);
        public bool ShowOverlay
        {
            get { return _showOverlay; }
            set { Set(ref _showOverlay, value); }
        }

        public bool ShowErrorMessage => !string.IsNullOrWhiteSpace(ErrorMessage);

        public async Task Show(int eventId)
        {
            _eventId = eventId;
            IsOpen = true;
            ShowLoadingMessage = true;
            ErrorMessage = null;
            // Rows are cleared before loading so that rows from an earlier event disappear even if
            // loading fails.
            Sessions.Clear();
            SessionTypeDurations.Clear();

            await ReloadSessions(eventId);

            ShowLoadingMessage = false;
        }

        private async Task ReloadSessions(int eventId)
        {
            try
            {
                var sessions = await _timingServiceClient.GetEventSessionList(eventId);
                if (sessions.Success)
                {
                    Sessions.Clear();

                    var sessionTypes = new Dictionary<string,SessionTypeDurationViewModel>();

                    // Only competition sessions are listed, in order of scheduled start.
                    foreach (var session in sessions.Sessions.Where(s => s.Type == SessionListTypeInfo.Competition).OrderBy(x => x.ScheduledStartTime))
                    {
                        Sessions.Add(new SessionDurationViewModel(session.Id, session.Name, session.SessionTypeCode, session.Duration, session.Status, session.ActualStartTime));

                        // The first session of each type by scheduled start supplies the type
                        // row's duration; for example, type Q sessions lasting 10 and then 12 give
                        // a Q row showing 10.
                        if (!sessionTypes.ContainsKey(session.SessionTypeCode))
                        {
                            sessionTypes.Add(session.SessionTypeCode, new SessionTypeDurationViewModel
                            {
                                SessionTypeCode = session.SessionTypeCode,
                                SessionTypeName = session.SessionTypeName,
                                Duration = session.Duration,
                                ApplyFunc = UpdateSessionTypeDurations
                            });
                        }
                    }

                    SessionTypeDurations.Clear();
                    SessionTypeDurations.AddRange(sessionTypes.Select(x => x.Value));
                }
                else
                {
                    ErrorMessage = sessions.Error;
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }

        }

        /// <summary>
        /// Target of each type row's ApplyFunc: copies the duration into every session of that type
        /// that has not started and leaves started sessions as they are. Nothing is sent to the
        /// service until Save.
        /// </summary>
        private Task UpdateSessionTypeDurations(string sessionTypeCode, string duration)
        {
            foreach (var s in Sessions.Where(x => x.SessionTypeCode == sessionTypeCode && !x.HasStarted))
            {
                s.Duration = duration;
            }
            return Task.FromResult(true);
        }

        public async Task Save()
        {
            try
            {
                // A single invalid row blocks the whole save.
                if(Sessions.Any(s=> !s.IsDurationValid()))
                {
                    ErrorMessage = "One or more durations are invalid.  Please correct before saving";
                    return;
                }
                // An empty string hides the message just as null does, because ShowErrorMessage
                // tests for null or whitespace.
                ErrorMessage = string.Empty;

                // Every session row is sent, whether or not it changed.
                var saveResult = await _timingServiceClient.SetSessionDurations(_eventId, Sessions.Select(s => new SessionDurationInfo
                {
                    SessionId = s.SessionId,
                    Duration = s.Duration
                }).ToArray());

                if (saveResult.Success)
                {
                    // Rebuilding the rows makes their stored originals equal the saved durations,
                    // so HasChanges becomes false.
                    await ReloadSessions(_eventId);
                }
                else
                {
                    ErrorMessage = saveResult.Error;
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
        }

        /// <summary>
        /// With no changes the task completes at once; otherwise the overlay is shown and the task
        /// waits for ExitApplyChanges or ExitDiscardChanges.
        /// </summary>
        protected override Task<bool> CanClose()
        {
            _confirmExitActionTask = new TaskCompletionSource<bool>();

            if (HasChanges)
            {
                ShowOverlay = true;
            }
            else
            {
                _confirmExitActionTask.SetResult(true);
            }

            return _confirmExitActionTask.Task;
        }

        /// <summary>
        /// Like ExitDiscardChanges, this must follow a CanClose that showed the overlay, since
        /// SetResult throws when the task source is already completed.
        /// </summary>
        public async Task ExitApplyChanges()
        {
            ShowOverlay = false;
            // Closing goes ahead only when Save left no error; a failed save stays open and shows it.
            await Save();
            _confirmExitActionTask.SetResult(!ShowErrorMessage);
        }

        public void ExitDiscardChanges()
        {
            ShowOverlay = false;
            _confirmExitActionTask.SetResult(true);
        }

    }

}
