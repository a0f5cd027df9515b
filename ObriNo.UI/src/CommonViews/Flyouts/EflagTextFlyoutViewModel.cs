/*
 * Lets the user type a message and send it as text through the timing service's driver
 * notification. Sending is offered only while the text is not blank, and the flyout closes after a
 * send completes.
 */
using System;
using System.Threading.Tasks;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using MahApps.Metro.Controls;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public class EflagTextFlyoutViewModel : FlyoutBaseViewModel, IEflagTextFlyoutViewModel
    {
        private readonly ITimingServiceClient _timingServiceClient;

        private string _text;

        public EflagTextFlyoutViewModel(ITimingServiceClient timingServiceClient) : base("SetEflagMessage", "eFlag message", Position.Left)
        {
            _timingServiceClient = timingServiceClient;
        }

        public string Text
        {
            get { return _text; }
            set
            {
                Set(ref _text, value, "Text");
                // CanShowMessage is computed from Text, so its change is raised here to make
                // bindings re-read it.
                NotifyOfPropertyChange("CanShowMessage");
            }
        }

        public bool CanShowMessage => !string.IsNullOrWhiteSpace(Text);

        public void Show()
        {
            IsOpen = true;
        }

        public async Task ShowMessage()
        {
            try
            {
                await _timingServiceClient.DriverNotification.ShowText(Text);
                // The flyout closes only after the send completes. An exception leaves it open
                // with Text kept.
                IsOpen = false;
            }
            catch(Exception)
            {
            }
        }
    }
}
