/*
 * Hosts a left-side flyout that first offers a menu of items to add and then swaps in the chosen
 * editor flyout. Each Add method opens the session, merge or break editor for a new item (id -1)
 * and hands it to ShowViewModel. ShowViewModel makes that editor the current Selection and
 * subscribes to its open state. When the child closes after having opened, this host closes too,
 * and the next Show resets to the menu.
 */
using System;
using System.Reactive.Linq;
using ObriNo.Core.Extensions;
using ObriNo.UI.Infrastructure;
using Caliburn.Micro;
using MahApps.Metro.Controls;

namespace ObriNo.UI.Modules.Timing.Flyouts.Session
{
    public class AddItemFlyoutViewModel : FlyoutBaseViewModel, IAddItemFlyoutViewModel

    {
        private readonly IEditSessionFlyoutViewModel _editSessionFlyoutViewModel;
        private readonly IEditMergeFlyoutViewModel _editMergeFlyoutViewModel;
        private readonly IEditBreakFlyoutViewModel _editBreakFlyoutViewModel;
        private bool _showOptions;
        private IFlyoutBaseViewModel _selection;
        private int _eventId;
        /// <summary>
        /// Holds the one live subscription to the current child's open-state stream. ShowViewModel
        /// replaces it on each call so an earlier child can no longer close the host.
        /// </summary>
        private IDisposable _subscription;

        public AddItemFlyoutViewModel(IEditSessionFlyoutViewModel editSessionFlyoutViewModel,
                                      IEditMergeFlyoutViewModel editMergeFlyoutViewModel,
                                      IEditBreakFlyoutViewModel editBreakFlyoutViewModel)
        : base("AddItemFlyout", "Add Item", Position.Left)
        {
            _editSessionFlyoutViewModel = editSessionFlyoutViewModel;
            _editMergeFlyoutViewModel = editMergeFlyoutViewModel;
            _editBreakFlyoutViewModel = editBreakFlyoutViewModel;
        }

        public bool ShowOptions
        {
            get => _showOptions;
            set
            {
                Set(ref _showOptions, value);
                // ShowSelection is derived from ShowOptions, so it needs its own change notice.
                NotifyOfPropertyChange(() => ShowSelection);
            }
        }

        public bool ShowSelection => !ShowOptions;

        public IFlyoutBaseViewModel Selection
        {
            get => _selection;
            set => Set(ref _selection, value);
        }

        public void Show(int eventId)
        {
            _eventId = eventId;
            // Passing null drops any earlier child subscription and brings the menu back.
            ShowViewModel(null);
            IsOpen = true;
        }

        public void ShowViewModel(IFlyoutBaseViewModel obj)
        {
            _subscription.SafeDispose();
            Selection = obj;

            if (obj != null)
            {
                // SkipWhile ignores false values until the child reports open, so the host reacts
                // only to a close that follows an open. For example, the sequence false, true,
                // false closes the host once, at the last value.
                _subscription = obj.IsOpenStateChanged.SkipWhile(x => x == false)
                    .Where(x => x == false)
                    .Subscribe(x =>
                    {
                        IsOpen = false;
                    });
            }
            // The menu and the selected editor are mutually exclusive: null shows the menu, and
            // any child hides it.
            ShowOptions = obj == null;
        }

        public void AddCustomSession()
        {
            _editSessionFlyoutViewModel.Show(_eventId, -1);
            ShowViewModel(_editSessionFlyoutViewModel);
        }

        public void AddMerge()
        {
            _editMergeFlyoutViewModel.Show(_eventId, -1, false, false);
            ShowViewModel(_editMergeFlyoutViewModel);
        }

        public void AddMultiEventMerge()
        {
            // Differs from AddMerge only in passing true for multiEvent.
            _editMergeFlyoutViewModel.Show(_eventId, -1, false, multiEvent:true);
            ShowViewModel(_editMergeFlyoutViewModel);
        }

        public void AddBreak()
        {
            _editBreakFlyoutViewModel.Show(_eventId, -1);
            ShowViewModel(_editBreakFlyoutViewModel);
        }

    }
}
