/*
 * Backs a left-side flyout that loads an event's race sessions from the timing service, lets the
 * user reorder them by drag and drop and edit their start times, then saves the times back. Show
 * stores the event id and loads the rows. Drop moves a row, derives its time from its neighbours
 * and pushes later same-day rows forward. Save validates all rows, sends them and reloads on
 * success. CanClose and the two exit methods share one TaskCompletionSource, so closing with
 * unsaved changes waits on an overlay choice.
 */
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using Caliburn.Micro;
using GongSolutions.Wpf.DragDrop;
using MahApps.Metro.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public class AdjustSessionStartTimesViewModel : FlyoutBaseViewModel, IAdjustSessionStartTimesViewModel, IDropTarget, IDragSource
    {
        private readonly ITimingServiceClient _timingServiceClient;
        /// <summary>
        /// Replaced on each CanClose call; ExitApplyChanges and ExitDiscardChanges complete it, so
        /// they rely on CanClose having created it first.
        /// </summary>
        private TaskCompletionSource<bool> _confirmExitActionTask;
        private string _errorMessage;
        /// <summary>
        /// Stored by Show and reused by Save for both the save call and the reload.
        /// </summary>
        private int _eventId;
        private bool _resetRaceNumbers;
        private bool _showDays;
        private bool _showLoadingMessage;
        private bool _showOverlay;

        public AdjustSessionStartTimesViewModel(ITimingServiceClient timingServiceClient) : base("AdjSesStartTimes", "Adjust start times", Position.Left)
        {
            _timingServiceClient = timingServiceClient;
            Sessions = new BindableCollection<SessionStartTimeViewModel>();
            Days = new BindableCollection<DateTime>();
        }

        public IObservableCollection<SessionStartTimeViewModel> Sessions { get; }
        public IObservableCollection<DateTime> Days { get; }

        public bool ShowDays
        {
            get => _showDays;
            set => Set(ref _showDays, value);
        }

        public bool ResetRaceNumbers
        {
            get => _resetRaceNumbers;
            set => Set(ref _resetRaceNumbers, value);
        }

        public bool ShowLoadingMessage
        {
            get => _showLoadingMessage;
            set => Set(ref _showLoadingMessage, value);
        }

        /// <summary>
        /// True once any row's day or time differs from what was loaded; CanClose uses it to decide
        /// whether to ask before closing.
        /// </summary>
        public bool HasChanges => Sessions.Any(x => x.HasChanges);

        public bool ShowOverlay
        {
            get => _showOverlay;
            set => Set(ref _showOverlay, value);
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            set
            {
                Set(ref _errorMessage, value);
                // ShowErrorMessage is computed from this value, so bindings only refresh if it is
                // notified by hand.
                NotifyOfPropertyChange("ShowErrorMessage");
            }
        }

        public bool ShowErrorMessage => !string.IsNullOrWhiteSpace(ErrorMessage);

        /// <summary>
        /// The flyout opens before loading, so the loading message is visible while the service
        /// call runs.
        /// </summary>
        public async Task Show(int eventId)
        {
            _eventId = eventId;
            IsOpen = true;
            ShowLoadingMessage = true;
            await ReloadSessions(eventId);
            ShowLoadingMessage = false;
        }

        public void StartDrag(IDragInfo dragInfo)
        {
            GongSolutions.Wpf.DragDrop.DragDrop.DefaultDragHandler.StartDrag(dragInfo);
        }

        public bool CanStartDrag(IDragInfo dragInfo)
        {
            return dragInfo.SourceItem is SessionStartTimeViewModel;
        }

        public void Dropped(IDropInfo dropInfo)
        {
        }

        public void DragCancelled()
        {
        }

        public bool TryCatchOccurredException(Exception exception)
        {
            return true;
        }

        public void DragOver(IDropInfo dropInfo)
        {
            // Highlight and the Move effect are set only when a session is dragged over another
            // session in this list; any other drag keeps the default effects.
            if (dropInfo.TargetItem is SessionStartTimeViewModel && dropInfo.Data is SessionStartTimeViewModel &&
                dropInfo.TargetCollection == Sessions)
            {
                dropInfo.DropTargetAdorner = DropTargetAdorners.Highlight;
                dropInfo.Effects = DragDropEffects.Move;
            }
        }

        public void Drop(IDropInfo dropInfo)
        {
            if (!(dropInfo.TargetItem is SessionStartTimeViewModel target))
                return;

            if (dropInfo.Data is SessionStartTimeViewModel session && session != target)
            {
                // InsertIndex still counts the dragged row, so if that row sits before the drop
                // point, removing it shifts positions down by one; moving the row at 1 to
                // InsertIndex 4 gives 3.
                var insertIndex = dropInfo.InsertIndex - (Sessions.IndexOf(session) < dropInfo.InsertIndex ? 1 : 0);
                Sessions.Remove(session);

                // Dropped past the last remaining row, so it is appended; because the target
                // differs from the dragged row, at least one row remains to read a time from.
                if (insertIndex >= Sessions.Count)
                {
                    // add to end with time 10 mins after previous session
                    session.StartTimeStrig = Sessions[Sessions.Count - 1].NewStartTime.AddMinutes(10).ToString("t");
                    Sessions.Add(session);
                    return;
                }

                var i0 = Math.Max(0, insertIndex);
                // At the top the row goes 10 minutes before the current first row; otherwise it
                // goes halfway between its new neighbours, so 10:00 and 10:30 give 10:15.
                var t0 = i0 == 0
                    ? Sessions[0].NewStartTime.AddMinutes(-10)
                    : Sessions[i0 - 1].NewStartTime
                        .AddMinutes((Sessions[i0].NewStartTime - Sessions[i0 - 1].NewStartTime).TotalMinutes / 2);
                // The moved row takes the day of the row before it, or of the first row when
                // placed at the top.
                var sessionDay = i0 == 0 ? Sessions[0].SelectedDay : Sessions[i0 - 1].SelectedDay;

                var newStartTime = t0.ToString("t");
                // When the neighbours are one minute apart the midpoint, such as 10:00:30, formats
                // to the same text as the previous row, so a minute is added to keep the two rows
                // distinct.
                if (i0 > 0 && newStartTime == Sessions[i0 - 1].StartTimeStrig)
                {
                    t0 = t0.AddMinutes(1);
                    newStartTime = t0.ToString("t");
                }

                session.StartTimeStrig = newStartTime;
                session.SelectedDay = sessionDay;
                Sessions.Insert(i0, session);
                // Read back from the row so later comparisons use the time as stored from the
                // formatted text, not the unrounded midpoint.
                t0 = session.NewStartTime;

                // adjust the time of each subsequent session if day doesnt change
                for (var i = i0 + 1; i < Sessions.Count; i++)
                {
                    // Each following row on the same day as its predecessor that starts at or
                    // before the previous time moves to one minute after it; inserting 10:15 ahead
                    // of rows at 10:15 and 10:16 makes them 10:16 and 10:17. The first later row
                    // or day change ends the cascade.
                    if (Sessions[i].NewStartTime <= t0 && Sessions[i].SelectedDay == Sessions[i - 1].SelectedDay)
                    {
                        Sessions[i].StartTimeStrig = t0.AddMinutes(1).ToString("t");
                        t0 = Sessions[i].NewStartTime;
                    }
                    else break;
                }
            }
        }

        /// <summary>
        /// An unsuccessful result or any exception leaves both lists as they were.
        /// </summary>
        private async Task ReloadSessions(int eventId)
        {
            try
            {
                var result = await _timingServiceClient.GetEventSessionList(eventId);
                if (result.Success)
                {
                    var days = result.Sessions.Where(s => s.ScheduledStartTime.HasValue)
                        .Select(s => s.ScheduledStartTime.Value.Date)
                        .Distinct().ToList();
                    // The day picker appears for multi-day events, or when some session is
                    // scheduled outside the event's start and end dates.
                    ShowDays = result.IsMultiDayEvent || days.Any(sd => sd < result.StartDate || sd > result.EndDate.Date);
                    Days.Clear();
                    if (ShowDays)
                    {
                        var dates = new List<DateTime>();
                        for (var d = result.StartDate; d <= result.EndDate; d = d.AddDays(1))
                        {
                            dates.Add(d);
                        }

                        // Every date from start to end inclusive is merged with the sessions'
                        // dates, then deduplicated and sorted.
                        Days.AddRange(dates.Concat(days).Distinct().OrderBy(dt => dt));
                    }

                    Sessions.Clear();
                    // Only race sessions are shown; sessions without a scheduled time sort first
                    // and start at midnight of their event date.
                    foreach (var session in result.Sessions.Where(s => s.Type == SessionListTypeInfo.Race).OrderBy(x => x.ScheduledStartTime))
                    {
                        Sessions.Add(new SessionStartTimeViewModel(session.Id, session.Name, session.Duration, session.ScheduledStartTime ?? session.EventDate.Date));
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Every row is sent, changed or not. A successful save reloads, which rebuilds the rows
        /// with new original values so HasChanges becomes false.
        /// </summary>
        public async Task Save()
        {
            try
            {
                if (Sessions.Any(s => !s.IsStartTimeValid()))
                {
                    ErrorMessage = "One or more start times are invalid.  Please correct before saving";
                    return;
                }

                // Cleared before the call so ExitApplyChanges judges only this attempt's outcome.
                ErrorMessage = string.Empty;
                var result = await _timingServiceClient.SetSessionStartTimes(_eventId,
                    Sessions.Select(s =>
                        new SessionStartTimeInfo
                        {
                            SessionId = s.SessionId,
                            StartTime = s.NewStartTime
                        }).ToArray(), ResetRaceNumbers);
                if (result.Success)
                {
                    await ReloadSessions(_eventId);
                }
                else
                {
                    ErrorMessage = result.Error;
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
        }

        protected override Task<bool> CanClose()
        {
            _confirmExitActionTask = new TaskCompletionSource<bool>();
            // Without changes the task completes at once; otherwise it stays pending until one of
            // the exit methods answers the overlay.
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

        public async Task ExitApplyChanges()
        {
            ShowOverlay = false;
            await Save();

            // The flyout closes after the save attempt only if it left no error; otherwise it
            // stays open with the error and the user's changes.
            _confirmExitActionTask.SetResult(!ShowErrorMessage);
        }

        public void ExitDiscardChanges()
        {
            // Nothing is reverted here; closing is simply allowed and the rows are rebuilt on the
            // next Show.
            ShowOverlay = false;
            _confirmExitActionTask.SetResult(true);
        }
    }
}
