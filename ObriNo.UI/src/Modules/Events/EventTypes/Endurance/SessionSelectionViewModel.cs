/*
 * Represents one row of an endurance session or result list, exposing schedule, timing, status and
 * investigation data for binding. Derived display properties such as StateText, IconState,
 * InvestigatoryText, DayOfWeek and the Show flags have no backing field. The setters they depend
 * on therefore raise change notifications for them. Deleting is a two-step flow: DeleteSession
 * opens a confirmation overlay, ConfirmDelete calls the assigned DeleteSessionFunc with SessionId,
 * and CancelDelete closes the overlay. Deletion is offered only when DeleteSessionFunc has been
 * set.
 */
using System;
using System.Windows.Input;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.CommonViews;
using ObriNo.UI.Modules.Timing;
using System.Threading.Tasks;
using ObriNoService.Contracts.Dto;

namespace ObriNo.UI.Modules.Events.EventTypes.Endurance
{
    public class SessionSelectionViewModel : SelectableItemViewModel
    {
        private string _duration;
        private bool _eventSelected;
        private int _eventId;
        /// <summary>
        /// Starts as true for every new row until a caller sets it.
        /// </summary>
        private bool _isInProgress = true;
        private DateTime? _startTime;
        private DateTime? _scheduledStartTime;
        private string _name;
        private SessionStatus _status;
        private string _state;
        private int _sessionId;
        private string _eventCode;
        private string _eventName;
        private string _sessionTypeCode;
        private DateTime? _endTime;
        private DateTime? _lastPrinted;
        private DateTime? _lastIssued;
        private SessionListTypeInfo _type;
        private int _numberOfCompetitors;
        private bool _isCurrentlyLoadedSession;
        private bool _showConfirmOverlay;
        private Func<int, Task> _deleteSessionFunc;
        private bool _canConfirmDelete;
        private bool _canCancelDelete;
        private string _confirmDeleteText;
        private DateTime _eventStartDate;

        public SessionSelectionViewModel()
        {
            _deleteSessionAction = DeleteSession;
            _deleteSessionCmd = new RelayCommand(_deleteSessionAction);

            // Wraps the task-returning ConfirmDelete in a parameterless Action for the command;
            // the lambda awaits the task.
            _confirmDeleteAction = async () => { await ConfirmDelete(); };
            // The predicates read the flags at query time; the flag setters call
            // RaiseCanExecuteChanged so the commands re-check them.
            _canConfirmDeleteAction = () => CanConfirmDelete;
            _confirmDeleteCmd = new RelayCommand(_confirmDeleteAction, _canConfirmDeleteAction);

            _cancelDeletAction = CancelDelete;
            _canCancelDeletAction = () => CanCancelDelete;
            _cancelDeleteCmd = new RelayCommand(_cancelDeletAction, _canCancelDeletAction);
        }

        public SessionListTypeInfo Type { get => _type; set => Set(ref _type, value); }

        public int SessionId { get => _sessionId; set => Set(ref _sessionId, value); }

        public int EventId
        {
            get => _eventId;
            set => Set(ref _eventId, value);
        }

        public string EventCode { get => _eventCode; set => Set(ref _eventCode, value); }

        public string EventName { get => _eventName; set => Set(ref _eventName, value); }

        /// <summary>
        /// When no scheduled start is set, SessionDate falls back to this date, so DayOfWeek can
        /// change with it.
        /// </summary>
        public DateTime EventStartDate { get => _eventStartDate;
            set { Set(ref _eventStartDate, value);
                NotifyOfPropertyChange(nameof(DayOfWeek));
            }
        }

        public string Name
        {
            get => _name;
            set => Set(ref _name, value);
        }

        /// <summary>
        /// The scheduled start wins over the event start, and the time part is dropped. For
        /// example, a scheduled start at 14:00 on a later day gives that later day, while a null
        /// scheduled start gives the event's start date.
        /// </summary>
        public DateTime SessionDate => (ScheduledStartTime ?? EventStartDate).Date;
        public string DayOfWeek => SessionDate.DayOfWeek.ToString();

        public DateTime? ScheduledStartTime
        {
            get => _scheduledStartTime;
            set
            {
                Set(ref _scheduledStartTime, value);
                // DayOfWeek depends on this value through SessionDate.
                NotifyOfPropertyChange(nameof(DayOfWeek));
            }
        }

        public DateTime? StartTime { get => _startTime; set { Set(ref _startTime, value); NotifyOfPropertyChange(nameof(SessionDate)); } }

        public DateTime? EndTime { get => _endTime; set => Set(ref _endTime, value); }

        public DateTime? LastPrinted { get => _lastPrinted; set => Set(ref _lastPrinted, value); }

        public DateTime? LastIssued { get => _lastIssued; set => Set(ref _lastIssued, value); }

        public bool EventSelected { get => _eventSelected; set => Set(ref _eventSelected, value); }

        public string Duration { get => _duration; set => Set(ref _duration, value); }

        /// <summary>
        /// Each listed property reads Status, so bound views refresh them together.
        /// </summary>
        public SessionStatus Status { get => _status; set { Set(ref _status, value);
                NotifyOfPropertyChange(() => ShowSessionInfo);
                NotifyOfPropertyChange(() => ShowSessionStatus);
                NotifyOfPropertyChange(() => ShowSessionEndTime);
                NotifyOfPropertyChange(() => ShowSessionPrintedTime);
                NotifyOfPropertyChange(() => ShowDeleteSession);
                NotifyOfPropertyChange(() => IconState);
                NotifyOfPropertyChange(() => StateText);
            }
        }

        private int _resultVersion;
        /// <summary>
        /// A new version changes both the suffix in StateText and the confirmed/amended choice in
        /// IconState.
        /// </summary>
        public int ResultVersion { get => _resultVersion; set { Set(ref _resultVersion, value); NotifyOfPropertyChange(nameof(StateText)); NotifyOfPropertyChange(nameof(IconState)); } }
        
        public string State { get => _state; set { Set(ref _state, value);
                NotifyOfPropertyChange(() => StateText);
                NotifyOfPropertyChange(() => IconState);
            }
        }

        public string StateText
        {
            get
            {
                var text = State;
                // Example: State "X" with Status ResultIssued and ResultVersion 2 gives "X V2".
                // Version 0, or any other status, leaves "X" unchanged.
                if (Status == SessionStatus.ResultIssued && ResultVersion > 0)
                {
                    text += $" V{ResultVersion}";
                }

                return text;
            }
        }

        public string IconState
        {
            get
            {
                // For issued results the two branches cover every integer, so State is not
                // returned. Versions 1 and below, including 0, read as confirmed; 2 and above read
                // as amended.
                if (Status == SessionStatus.ResultIssued)
                {
                    if (ResultVersion < 2)
                    {
                        return $"Result confirmed";
                    }
                    else if (ResultVersion > 1)
                    {
                        return $"Result amended";
                    }
                }
                return State;
            }
        }

        private InvestigatoryState _investigatoryState;
        public InvestigatoryState InvestigatoryState
        {
            get => _investigatoryState;
            set
            {
                Set(ref _investigatoryState, value);
                NotifyOfPropertyChange(() => InvestigatoryText);
            }
        }
        public string InvestigatoryText
        {
            get
            {
                // Unapplied decisions override the investigatory state and show IM whatever that
                // state is.
                if (HasUnappliedDecisions)
                {
                    return "IM";
                }
                return InvestigatoryStateExtensions.ToStateString(InvestigatoryState);
            }
        }

        private bool _hasUnappliedDecisions;
        public bool HasUnappliedDecisions { get => _hasUnappliedDecisions; set { Set(ref _hasUnappliedDecisions, value); NotifyOfPropertyChange(nameof(InvestigatoryText)); } }

        public bool IsCurrentlyLoadedSession { get => _isCurrentlyLoadedSession; set { Set(ref _isCurrentlyLoadedSession, value); NotifyOfPropertyChange(() => ShowDeleteSession); } }

        public string SessionTypeCode { get => _sessionTypeCode; set => Set(ref _sessionTypeCode, value); }

        public bool IsInProgress { get => _isInProgress; set => Set(ref _isInProgress, value); }

        public int NumberOfCompetitors { get => _numberOfCompetitors; set => Set(ref _numberOfCompetitors, value); }

        /// <summary>
        /// ShowSessionInfo and ShowSessionStatus split Session rows on Pending. Rows of any other
        /// Type show neither.
        /// </summary>
        public bool ShowSessionInfo => Type== SessionListTypeInfo.Session && Status == SessionStatus.Pending;

        public bool ShowSessionStatus => Type == SessionListTypeInfo.Session && Status != SessionStatus.Pending;

        /// <summary>
        /// End and printed times are hidden only while a Session row is Running.
        /// </summary>
        public bool ShowSessionEndTime => Type == SessionListTypeInfo.Session && Status != SessionStatus.Running;

        public bool ShowSessionPrintedTime => Type == SessionListTypeInfo.Session && Status != SessionStatus.Running;

        /// <summary>
        /// Deletion is offered for a pending session or an unissued result. It is never offered for
        /// the currently loaded session or when no delegate is set. For example, a Result row with
        /// Status Pending qualifies, but the same row once ResultIssued does not.
        /// </summary>
        public bool ShowDeleteSession => _deleteSessionFunc != null && !IsCurrentlyLoadedSession &&
                                         ((Type == SessionListTypeInfo.Session && Status == SessionStatus.Pending)
                                          || (Type == SessionListTypeInfo.Result && Status != SessionStatus.ResultIssued));

        public Func<int, Task> DeleteSessionFunc
        {
            get => _deleteSessionFunc;
            // Assigned without Set, so only ShowDeleteSession is announced.
            set { _deleteSessionFunc = value; NotifyOfPropertyChange(() => ShowDeleteSession); }
        }

        private readonly Action _deleteSessionAction;
        private readonly RelayCommand _deleteSessionCmd;
        public ICommand DeleteSessionCmd => _deleteSessionCmd;

        public void DeleteSession()
        {
            // Reopening re-enables both buttons and restores the prompt, which ConfirmDelete
            // replaces with a waiting message.
            ShowConfirmOverlay = true;
            CanConfirmDelete = true;
            CanCancelDelete = true;
            ConfirmDeleteText = "Are you sure you want to delete this session?";

        }

        public string ConfirmDeleteText { get => _confirmDeleteText; set => Set(ref _confirmDeleteText, value); }

        public bool ShowConfirmOverlay { get => _showConfirmOverlay; set => Set(ref _showConfirmOverlay, value); }

        public bool CanConfirmDelete { get => _canConfirmDelete; set { Set(ref _canConfirmDelete, value); _confirmDeleteCmd.RaiseCanExecuteChanged(); } }

        public bool CanCancelDelete { get => _canCancelDelete; set { Set(ref _canCancelDelete, value); _cancelDeleteCmd.RaiseCanExecuteChanged(); } }

        private readonly Action _confirmDeleteAction;
        private readonly Func<bool> _canConfirmDeleteAction;
        private readonly RelayCommand _confirmDeleteCmd;
        public ICommand ConfirmDeleteCmd => _confirmDeleteCmd;

        /// <summary>
        /// Disabling both buttons first keeps the delete from running twice or being cancelled
        /// while DeleteSessionFunc is pending. The finally block re-enables them whether the call
        /// completes or throws, and any exception still reaches the caller.
        /// </summary>
        public async Task ConfirmDelete()
        {
            try
            {
                CanConfirmDelete = false;
                CanCancelDelete = false;
                ConfirmDeleteText = "Deleting, please wait...";
                await DeleteSessionFunc(SessionId);
            }
            finally
            {
                CanConfirmDelete = true;
                CanCancelDelete = true;
            }
            
        }

        private readonly Action _cancelDeletAction;
        private readonly Func<bool> _canCancelDeletAction;
        private readonly RelayCommand _cancelDeleteCmd;
        public ICommand CancelDeleteCmd => _cancelDeleteCmd;

        public void CancelDelete()
        {
            // Hides the overlay only; the next DeleteSession resets the flags and the text.
            ShowConfirmOverlay = false;
        }
    }
}
