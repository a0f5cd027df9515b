/*
 * Backs a dialog that excludes or disqualifies a competitor from a meeting, or removes such an
 * exclusion. Initialize stores the event, the competitor and a close callback, then loads the
 * current exclusion state and sessions, then the valid printers, in that order. The user picks an
 * option, enters a comment, ticks the sessions whose results are reissued and sets copies per
 * printer. ApplyExclusion or RemoveExclusion sends these choices to the timing service and calls
 * the close callback on success. ShowRemoveExclusion comes from the loaded state and switches the
 * view between applying and removing.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ObriNo.Core.Enums;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.CommonViewModels;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto;
using Caliburn.Micro;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public class ExcludeFromMeetingViewModel : NotifyObject
    {
        private readonly ITimingServiceClient _timingServiceClient;
        private bool _applyingExclusion;
        /// <summary>
        /// Set only by Initialize. Cancel and a successful apply or remove invoke it, so Initialize
        /// must run before any of them.
        /// </summary>
        private Action _closeAction;
        private string _comment;
        private int _eventCompetitorId;
        private int _eventId;
        private string _message;
        private string _printerError;
        private SelectionItem<ExcludeFromMeetingType> _selectedExclusionOption;
        private bool _showProcessingOverlay;

        public ExcludeFromMeetingViewModel(ITimingServiceClient timingServiceClient)
        {
            _timingServiceClient = timingServiceClient;
            Sessions = new BindableCollection<SessionInfoViewModel>();
            Printers = new BindableCollection<PrintOptionsFlyoutViewModel.PrinterOption>();
            // The first entry is a placeholder with type None. CanApplyExclusion rejects it, so
            // Exclude or Disqualify must be picked before applying.
            ExclusionOptions = new BindableCollection<SelectionItem<ExcludeFromMeetingType>>
            {
                new SelectionItem<ExcludeFromMeetingType> { Id = (int) ExcludeFromMeetingType.None, Item = ExcludeFromMeetingType.None, Name = "<select option>" },
                new SelectionItem<ExcludeFromMeetingType> { Id = (int) ExcludeFromMeetingType.Exclude, Item = ExcludeFromMeetingType.Exclude, Name = "Exclude" },
                new SelectionItem<ExcludeFromMeetingType> { Id = (int) ExcludeFromMeetingType.Disqualify, Item = ExcludeFromMeetingType.Disqualify, Name = "Disqualify" }
           };
        }

        public string PrinterError
        {
            get => _printerError;
            set => Set(ref _printerError, value);
        }

        public IObservableCollection<SessionInfoViewModel> Sessions { get; }
        public IObservableCollection<SelectionItem<ExcludeFromMeetingType>> ExclusionOptions { get; }
        public IObservableCollection<PrintOptionsFlyoutViewModel.PrinterOption> Printers { get; }

        /// <summary>
        /// Caliburn.Micro uses CanApplyExclusion as the guard for the ApplyExclusion action.
        /// Because the guard is computed, this setter and the Comment setter raise its change
        /// notification themselves.
        /// </summary>
        public SelectionItem<ExcludeFromMeetingType> SelectedExclusionOption
        {
            get => _selectedExclusionOption;
            set
            {
                Set(ref _selectedExclusionOption, value);
                NotifyOfPropertyChange(nameof(CanApplyExclusion));
            }
        }
        public string Comment
        {
            get => _comment;
            set
            {
                Set(ref _comment, value);
                NotifyOfPropertyChange(nameof(CanApplyExclusion));
            }
        }
        /// <summary>
        /// These two follow ShowRemoveExclusion. That property has a private setter with no
        /// notification, so LoadSessions raises all four notifications by hand after setting it.
        /// </summary>
        public bool EnableComment => !ShowRemoveExclusion;
        public bool ShowApplyExclusion => !ShowRemoveExclusion;
        public bool ShowRemoveExclusion { get; private set; }
        /// <summary>
        /// For example, the comment "weight" with Exclude selected gives true, while a comment of
        /// spaces or the placeholder option gives false.
        /// </summary>
        public bool CanApplyExclusion => !string.IsNullOrWhiteSpace(Comment) && SelectedExclusionOption != null && SelectedExclusionOption.Item != ExcludeFromMeetingType.None;
        public bool ApplyingExclusion
        {
            get => _applyingExclusion;
            set => Set(ref _applyingExclusion, value);
        }
        public bool ShowProcessingOverlay
        {
            get => _showProcessingOverlay;
            set => Set(ref _showProcessingOverlay, value);
        }
        public string Message
        {
            get => _message;
            set => Set(ref _message, value);
        }

        /// <summary>
        /// Resets the busy flags from any earlier use. Both loads swallow exceptions, so a failed
        /// load leaves the earlier sessions or printers in place.
        /// </summary>
        public async Task Initialize(int eventId, int sessionId, int eventCompetitorId, Action closeAction)
        {
            _eventId = eventId;
            _eventCompetitorId = eventCompetitorId;
            _closeAction = closeAction;
            ShowProcessingOverlay = false;
            ApplyingExclusion = false;
            await LoadSessions();
            await LoadPrinters();
        }

        private async Task LoadSessions()
        {
            try
            {
                var result = await _timingServiceClient.GetMeetingExclusionInfo(_eventId, _eventCompetitorId);
                if (result.Success)
                {
                    // IsExcluded decides whether the dialog offers removing or applying an
                    // exclusion.
                    ShowRemoveExclusion = result.IsExcluded;
                    Comment = result.Comment;
                    // An exclusion type that is not in the list falls back to the placeholder, the
                    // first entry.
                    SelectedExclusionOption = ExclusionOptions.FirstOrDefault(x => x.Item == result.ExclusionType) ?? ExclusionOptions.First();
                    Sessions.Clear();
                    foreach (var competitorSession in result.CompetitorSessions)
                    {
                        Sessions.Add(new SessionInfoViewModel
                        {
                            SessionId = competitorSession.SessionId,
                            SessionName = competitorSession.SessionName,
                            SessionStatus = competitorSession.Status,
                            ReissueResult = true
                        });
                    }
                    NotifyOfPropertyChange("EnableComment");
                    NotifyOfPropertyChange("ShowApplyExclusion");
                    NotifyOfPropertyChange("ShowRemoveExclusion");
                    NotifyOfPropertyChange("CanApplyExclusion");
                }
            }
            catch (Exception)
            {
            }
        }

        private async Task LoadPrinters()
        {
            try
            {
                // Cleared first, so a failed call leaves no error text, and the no-printer error
                // appears only when the call succeeded with no valid printer.
                PrinterError = null;
                var result = await _timingServiceClient.GetPrinters(false);
                if (result.Success)
                {
                    Printers.Clear();
                    // Only valid printers are listed, each starting with its configured
                    // NumberOfResults as the copy count.
                    foreach (var printer in result.Printers.Where(p => p.IsValid))
                    {
                        Printers.Add(new PrintOptionsFlyoutViewModel.PrinterOption
                        {
                            PrinterInfo = printer,
                            NumberOfCopies = printer.NumberOfResults
                        });
                    }
                    if (Printers.Count == 0)
                    {
                        PrinterError = "No valid printers found - check printer settings";
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Repeats the comment check from CanApplyExclusion and shows a message when the comment is
        /// blank. If the service call throws, the exception is dropped, no message is set and the
        /// dialog stays open, while finally clears both busy flags in every case.
        /// </summary>
        public async Task ApplyExclusion()
        {
            if (string.IsNullOrWhiteSpace(Comment))
            {
                Message = "Please enter comment";
                return;
            }
            Message = null;
            ApplyingExclusion = true;
            ShowProcessingOverlay = true;
            try
            {
                // Only ticked sessions are sent. A printer is sent as a (FriendlyName, copies)
                // pair only when its copy count is above zero, so two printers set to 2 and 0
                // copies produce one pair with 2.
                var sessionIds = Sessions.Where(x => x.ReissueResult).Select(x => x.SessionId).ToArray();
                var printers = Printers.Where(p => p.NumberOfCopies > 0).Select(p => Tuple.Create(p.PrinterInfo.FriendlyName, p.NumberOfCopies)).ToArray();

                var result = await _timingServiceClient.ExcludeFromMeeting(_eventId, _eventCompetitorId, SelectedExclusionOption.Item, Comment, sessionIds, printers);
                if (result.Success)
                {
                    _closeAction();
                }
                else
                {
                    Message = "An error occurred: " + result.Error;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                ApplyingExclusion = false;
                ShowProcessingOverlay = false;
            }
        }

        /// <summary>
        /// Needs no comment or option, but sends the same ticked sessions and printer copies as
        /// ApplyExclusion.
        /// </summary>
        public async Task RemoveExclusion()
        {
            ApplyingExclusion = true;
            ShowProcessingOverlay = true;
            Message = null;
            try
            {
                var sessionIds = Sessions.Where(x => x.ReissueResult).Select(x => x.SessionId).ToArray();
                var printers = Printers.Where(p => p.NumberOfCopies > 0).Select(p => Tuple.Create(p.PrinterInfo.FriendlyName, p.NumberOfCopies)).ToArray();

                var result = await _timingServiceClient.CancelExclusionFromMeeting(_eventId, _eventCompetitorId, sessionIds, printers);
                if (result.Success)
                {
                    _closeAction();
                }
                else
                {
                    Message = "An error occurred: " + result.Error;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                ApplyingExclusion = false;
                ShowProcessingOverlay = false;
            }
        }

        /// <summary>
        /// Closes without calling the service.
        /// </summary>
        public void Cancel()
        {
            _closeAction();
        }

        /// <summary>
        /// One session of the competitor; ReissueResult is the tick that decides whether its id is
        /// sent.
        /// </summary>
        public class SessionInfoViewModel : NotifyObject
        {
            private bool _reissueResult;
            private string _sessionName;
            private SessionState _sessionStatus;

            public int SessionId { get; set; }

            public string SessionName
            {
                get => _sessionName;
                set => Set(ref _sessionName, value);
            }

            public SessionState SessionStatus
            {
                get => _sessionStatus;
                set => Set(ref _sessionStatus, value);
            }

            public bool ReissueResult
            {
                get => _reissueResult;
                set => Set(ref _reissueResult, value);
            }
        }
    }
}
