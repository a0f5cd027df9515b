/*
 * Runs a multi-page event template inside a flyout and then creates the event's sessions from it.
 * Show opens the flyout, attaches the template and initialises it. If the template can finish
 * without input, sessions are created at once. Otherwise the user moves through the pages with
 * MoveToNextStep and MoveBack. The template's PropertyChanged events and the explicit
 * SetButtonStates calls keep the navigation and create buttons up to date. A successful
 * CreateSessions closes the flyout and sends an OpenEvent message carrying the new event id.
 */
using System;
using System.Threading.Tasks;
using ObriNo.Core;
using ObriNo.UI.Infrastructure;
using ObriNo.UI.Messages;
using ObriNo.UI.Modules.Events.Templates;
using MahApps.Metro.Controls;

namespace ObriNo.UI.Modules.Timing.Flyouts.Session
{
    public class CreateEventFlyoutViewModel : FlyoutBaseViewModel, ICreateEventFlyoutViewModel
    {
        private readonly IMessenger _messenger;
        private string _errorMessage;
        private string _externalEventBookingId;
        private Action _changeTemplate;
        private ITemplateViewModel _templateViewModel;
        private string _templateName;
        private bool _showChangeTemplate;

        public CreateEventFlyoutViewModel(IMessenger messenger) : base("CreateEvents", "Create event", Position.Left)
        {
            _messenger = messenger;
        }

        public ITemplateViewModel TemplateViewModel
        {
            get => _templateViewModel;
            // Unsubscribing from the old template first means only the current template's changes
            // refresh the Can* properties.
            private set
            {
                if (_templateViewModel != null)
                {
                    _templateViewModel.PropertyChanged -= OnTemplatePropertyChanged;
                }
                Set(ref _templateViewModel, value);
                if (_templateViewModel != null)
                {
                    _templateViewModel.PropertyChanged += OnTemplatePropertyChanged;
                }

                SetButtonStates();
            }
        }

        public string TemplateName
        {
            get => _templateName;
            set => Set(ref _templateName, value);
        }

        public bool ShowChangeTemplate
        {
            get => _showChangeTemplate;
            set => Set(ref _showChangeTemplate, value);
        }

        public void ChangeTemplate()
        {
            // Does nothing when Show was given no callback. Otherwise it runs the callback and
            // then closes this flyout.
            if (_changeTemplate != null)
            {
                _changeTemplate();
                IsOpen = false;
            }
        }

        public bool ShowMoveToNextStep => TemplateViewModel != null && !TemplateViewModel.IsLastPage;
        public bool CanMoveToNextStep => TemplateViewModel != null && TemplateViewModel.CanGoForward;
        public bool ShowMoveBack => TemplateViewModel != null && !TemplateViewModel.IsFirstPage;
        public bool ShowCreateSessions => TemplateViewModel != null && TemplateViewModel.IsLastPage;

        public string ErrorMessage
        {
            get => _errorMessage;
            set => Set(ref _errorMessage, value);
        }

        public bool CanCreateSessions => TemplateViewModel != null && TemplateViewModel.CanGoForward &&
                                         TemplateViewModel.IsLastPage;

        public async Task Show(ITemplateViewModel template, string externalEventBookingId,
            DateTime externalEventDate, int? promoterId, int templateId, string templateName, string parameters,
            Action changeTemplate)
        {
            // The flyout opens before the null check, so a null template leaves it open and
            // unchanged.
            IsOpen = true;

            if (template == null)
            {
                return;
            }

            ErrorMessage = null;
            TemplateName = templateName;
            TemplateViewModel = template;

            _externalEventBookingId = externalEventBookingId;
            _changeTemplate = changeTemplate;

            ShowChangeTemplate = _changeTemplate != null;

            await template.Initialize(_externalEventBookingId, promoterId, externalEventDate, templateId,
                templateName, parameters);

            // A template that is already on its last page, can go forward and does not require its
            // UI is completed without user input. In every other case, the template's own error
            // text is shown.
            if (template.IsLastPage && template.CanGoForward && !template.MustShowUi)
            {
                await CreateSessions();
            }
            else
            {
                ErrorMessage = template.Error;
            }
        }

        private void OnTemplatePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Runs on every template property change, whatever the property name, and refreshes
            // both Can* flags.
            NotifyOfPropertyChange(() => CanCreateSessions);
            NotifyOfPropertyChange(() => CanMoveToNextStep);
        }

        public async Task MoveToNextStep()
        {
            await TemplateViewModel.MoveToNextStep();
            // Page changes affect IsFirstPage and IsLastPage. These are not raised by
            // OnTemplatePropertyChanged, so the Show* flags are refreshed here after the template
            // has moved.
            SetButtonStates();
        }

        public async Task MoveBack()
        {
            await TemplateViewModel.MoveBack();
            SetButtonStates();
        }

        private void SetButtonStates()
        {
            NotifyOfPropertyChange(() => ShowMoveToNextStep);
            NotifyOfPropertyChange(() => ShowMoveBack);
            NotifyOfPropertyChange(() => ShowCreateSessions);
        }

        public async Task CreateSessions()
        {
            ErrorMessage = null;
            var templateResponse = await TemplateViewModel.CreateSessions();

            // The tuple holds success, the new event id, and the failure reason that is added to
            // the message shown.
            if (templateResponse.Item1)
            {
                IsOpen = false;
                _messenger.Send(new OpenEvent
                {
                    EventId = templateResponse.Item2
                });
            }
            else
            {
                ErrorMessage = "Unable to create event, " + templateResponse.Item3;
            }
        }
    }
}
