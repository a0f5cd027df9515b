/*
 * Holds one break row in a selectable list, with its name, scheduled start and duration, plus a
 * two-step delete flow. Delete shows a confirmation overlay and enables its buttons. ConfirmDelete
 * disables the buttons while the injected delete delegate runs for BreakId, then enables them
 * again. CancelDelete hides the overlay. A double-click passes BreakId to the injected edit
 * delegate.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.CommonViews;

namespace ObriNo.UI.Modules.Events.EventTypes.Endurance
{
    public class BreakSelectionViewModel : SelectableItemViewModel
    {
        private readonly Func<int, Task> _deleteBreak;
        private readonly Action<int> _editBreak;
        private string _name;
        private DateTime? _scheduledStartTime;
        private string _duration;

        public BreakSelectionViewModel(Func<int, Task> deleteBreak, Action<int> editBreak)
        {
            _deleteBreak = deleteBreak;
            _editBreak = editBreak;
            _deleteBreakCmd = new RelayCommand(Delete);
            // The can-execute checks read CanConfirmDelete and CanCancelDelete live; those setters
            // call RaiseCanExecuteChanged so bound buttons re-query them.
            _confirmDeleteCmd = new RelayCommand(async () => await ConfirmDelete(), () => CanConfirmDelete);
            _cancelDeleteCmd = new RelayCommand(CancelDelete, () => CanCancelDelete);
        }

        private readonly RelayCommand _deleteBreakCmd;
        private readonly RelayCommand _confirmDeleteCmd;
        private readonly RelayCommand _cancelDeleteCmd;

        public ICommand DeleteBreakCmd => _deleteBreakCmd;

        public ICommand ConfirmDeleteCmd => _confirmDeleteCmd;

        public ICommand CancelDeleteCmd => _cancelDeleteCmd;

        private int _breakId;
        public int BreakId { get => _breakId; set => Set(ref _breakId, value); }

        public string Name { get => _name; set => Set(ref _name, value); }

        /// <summary>
        /// DayOfWeek is computed from this value, so its change is announced too.
        /// </summary>
        public DateTime? ScheduledStartTime { get => _scheduledStartTime; set { Set(ref _scheduledStartTime, value); NotifyOfPropertyChange(nameof(DayOfWeek)); } }

        public string Duration { get => _duration; set => Set(ref _duration, value); }

        /// <summary>
        /// Empty when no start time is set; otherwise the enum name of the day, e.g. Saturday.
        /// </summary>
        public string DayOfWeek => ScheduledStartTime?.DayOfWeek.ToString() ?? "";

        public void EditBreak(object dc, MouseButtonEventArgs args)
        {
            // Only an exact double-click edits; a single click (ClickCount 1) or a triple click
            // (3) does nothing here.
            if (args.ClickCount == 2)
            {
                _editBreak(BreakId);
            }
        }

        public void Delete()
        {
            // Opening the overlay also re-enables both buttons and restores the prompt, which an
            // earlier ConfirmDelete replaces with a waiting message.
            ShowConfirmOverlay = true;
            CanConfirmDelete = true;
            CanCancelDelete = true;
            ConfirmDeleteText = "Are you sure you want to delete this break?";
        }

        private string _confirmDeleteText;
        public string ConfirmDeleteText { get => _confirmDeleteText; set => Set(ref _confirmDeleteText, value); }

        private bool _showConfirmOverlay;
        public bool ShowConfirmOverlay { get => _showConfirmOverlay; set => Set(ref _showConfirmOverlay, value); }

        private bool _canConfirmDelete;
        public bool CanConfirmDelete { get => _canConfirmDelete; set { Set(ref _canConfirmDelete, value); _confirmDeleteCmd.RaiseCanExecuteChanged(); } }

        private bool _canCancelDelete;
        public bool CanCancelDelete { get => _canCancelDelete; set { Set(ref _canCancelDelete, value); _cancelDeleteCmd.RaiseCanExecuteChanged(); } }

        /// <summary>
        /// Both buttons stay disabled while the delegate runs, so the delete cannot start twice or
        /// be cancelled midway. The finally block re-enables them whether the delegate completes or
        /// throws, and any exception still reaches the caller.
        /// </summary>
        public async Task ConfirmDelete()
        {
            try
            {
                CanConfirmDelete = false;
                CanCancelDelete = false;
                ConfirmDeleteText = "Deleting, please wait...";
                await _deleteBreak(BreakId);
            }
            finally
            {
                CanConfirmDelete = true;
                CanCancelDelete = true;
            }
        }

        public void CancelDelete()
        {
            // Only hides the overlay; the next Delete resets the button flags and the text.
            ShowConfirmOverlay = false;
        }
    }
}
