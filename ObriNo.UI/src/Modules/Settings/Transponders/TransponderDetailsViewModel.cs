/*
 * Backs an editor for one transponder's long number, either for an existing assignment or for a
 * new one when the long number starts at zero. Activation records the starting pair as the saved
 * state and subscribes to the timing service. Updates for this short number replace both the saved
 * state and the shown value. Incoming passings fill a recent list the user can pick a long number
 * from. CanSave combines a positive id, a change from the saved state and the injected duplicate
 * lookup, and Save sends the pair to the service and then treats it as saved. Deactivation drops
 * both subscriptions, so each activation starts fresh ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using ObriNo.Core.Extensions;
using ObriNo.UI.Infrastructure;
using Caliburn.Micro;
using MahApps.Metro.Controls;

namespace ObriNo.UI.Modules.Settings.Transponders
{
    /// <summary>
    /// Shown in a flyout panel when editing an existing transponder or adding a new one
    /// </summary>
    public class TransponderDetailsViewModel : ScreenEx
    {
        /// <summary>
        /// Given a long number and a short number, returns the ids that already hold that long
        /// number; an empty set means there is no clash.
        /// </summary>
        private readonly Func<int, int, ISet<int>> _isDuplicate;
        private readonly ITimingServiceClient _timingServiceClient;
        private readonly IDispatcherScheduler _dispatcherScheduler;
        private bool _isNew;
        private int _longNumber;
        
        private int _transponderId;
        /// <summary>
        /// Null while editing a new transponder; otherwise the last pair known to be stored, which
        /// CanSave compares against to detect an unsaved change.
        /// </summary>
        private TransponderInfo _originalState;
        private IDisposable _transponderUpdatedSubscription;
        private IDisposable _passingAddedSubscription;
        private string _duplicateMessage;

        public TransponderDetailsViewModel(int transponderId, int longNumber, 
            Func<int, int, ISet<int>> isDuplicate, 
            ITimingServiceClient timingServiceClient, 
            IDispatcherScheduler dispatcherScheduler)
        {
            TransponderId = transponderId;
            LongNumber = longNumber;
            _isDuplicate = isDuplicate;
            _timingServiceClient = timingServiceClient;
            _dispatcherScheduler = dispatcherScheduler;
            Passings = new BindableCollection<PassingInfo>();
        }

        public IObservableCollection<PassingInfo> Passings { get; }

        public int TransponderId
        {
            get => _transponderId;
            set
            {
                Set(ref _transponderId, value);
                NotifyOfPropertyChange(nameof(CanSave));
            }
        }

        public int LongNumber
        {
            get => _longNumber;
            set
            {
                Set(ref _longNumber, value);
                NotifyOfPropertyChange(nameof(CanSave));
                // Raising IsDuplicate makes bound views reread it, and reading it is what
                // refreshes DuplicateMessage.
                NotifyOfPropertyChange(nameof(IsDuplicate));
            }
        }

        public string DuplicateMessage
        {
            get => _duplicateMessage;
            set => Set(ref _duplicateMessage, value);
        }

        public bool IsDuplicate
        {
            get
            {
                // On a clash the lookup runs twice, once to test and once to build the message;
                // DuplicateMessage is only rewritten when this getter, or CanSave, is read.
                if (_isDuplicate(LongNumber, TransponderId).Any())
                {
                    DuplicateMessage = $"Transponder is already assigned to id(s) {string.Join(",", _isDuplicate(LongNumber, TransponderId))}";
                    return true;
                }
                DuplicateMessage = null;
                return false;
            }
        }

        public bool IsNew
        {
            get => _isNew;
            set
            {
                Set(ref _isNew, value);
                NotifyOfPropertyChange(nameof(CanSave));
            }
        }

        /// <summary>
        /// Example: an existing pair 12 and 3456 edited back to 3456 gives false because it matches
        /// the saved state; a new entry with no saved state only needs a positive id and no clash.
        /// </summary>
        public bool CanSave => TransponderId > 0 && (_originalState == null || _originalState.LongNumber != LongNumber) && !IsDuplicate;

        protected override void OnActivate()
        {
            if (LongNumber == 0)
            {
                // new number
                _originalState = null;
                IsNew = true;
            }
            else
            {
                IsNew = false;
                _originalState = new TransponderInfo
                {
                    TransponderId = TransponderId,
                    LongNumber = LongNumber
                };
            }

            _transponderUpdatedSubscription = _timingServiceClient.TransponderUpdated.Where(x => x.TransponderId == _transponderId).Subscribe(x =>
            {
                UpdateState(x.NewLongNumber);
            });

            // Passings with no transponder are dropped, and the rest are handled on the dispatcher
            // scheduler because OnPassingReceived changes a collection bound to the view.
            _passingAddedSubscription = _timingServiceClient.PassingAdded
                .Where(p => p.Passing.Transponder > 0)
                .ObserveOn(_dispatcherScheduler)
                .Subscribe(p => OnPassingReceived(p.Passing));
            base.OnActivate();
        }

        private void UpdateState(int newLongNumber)
        {
            // The saved state is replaced before LongNumber is set, so the CanSave notification
            // raised by the setter already sees the new value as saved and reports false.
            _originalState = new TransponderInfo
            {
                TransponderId = TransponderId,
                LongNumber = newLongNumber
            };

            LongNumber = newLongNumber;
        }

        protected override void OnDeactivate(bool close)
        {
            base.OnDeactivate(close);
            // The fields are cleared after disposal so a later OnActivate starts from empty
            // subscription slots.
            _transponderUpdatedSubscription?.SafeDispose();
            _transponderUpdatedSubscription = null;
            _passingAddedSubscription?.SafeDispose();
            _passingAddedSubscription = null;
        }

        public async void Save()
        {
            try
            {
                var response = await _timingServiceClient.SaveTransponder(TransponderId, LongNumber);
                if (response.Success)
                {
                    // A new entry has no saved state to update, so after saving, CanSave for it
                    // still depends only on the id and the duplicate check.
                    if (_originalState != null)
                    {
                        _originalState.LongNumber = LongNumber;
                    }
                    NotifyOfPropertyChange(nameof(CanSave));
                }
            }
            catch (Exception)
            {
            }
        }

        private void OnPassingReceived(PassingInfo p)
        {
            // Pairs each passing with its index; when nothing matches, FirstOrDefault yields the
            // default tuple with transponder 0, which cannot equal p.Transponder because zero
            // transponders are filtered out before this runs.
            var match = Passings.Select((i, ix) => (i.Transponder, ix)).FirstOrDefault(x => x.Transponder == p.Transponder);
            if (match.Transponder == p.Transponder)
            {
                Passings.RemoveAt(match.ix);
            }

            // The newest passing goes to the top, a repeat transponder replaces its earlier row,
            // and the list is trimmed from the bottom to 40; e.g. 40 rows plus an unseen
            // transponder gives 41, so the oldest is removed.
            Passings.Insert(0, p);
            while (Passings.Count > 40)
            {
                Passings.RemoveAt(Passings.Count-1);
            }
        }

        public void SelectPassing(PassingInfo passing)
        {
            // Going through the property raises the CanSave and IsDuplicate notifications, so a
            // picked passing is checked like a typed value.
            LongNumber = passing.Transponder;
        }
    }
}
