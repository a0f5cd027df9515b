/*
 * Backs a left-side flyout asking the user to confirm clearing the grid of one session. Show
 * stores the session id, clears any old message and opens the flyout. ClearGrid calls the timing
 * service and closes on success, or keeps the flyout open with the service error or exception text
 * in Message. Cancel just closes it.
 */
using System;
using System.Threading.Tasks;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using MahApps.Metro.Controls;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public class ClearGridFlyoutViewModel : FlyoutBaseViewModel, IClearGridFlyoutViewModel
    {
        private string _message;
        private int _sessionId;
        private readonly ITimingServiceClient _timingServiceClient;

        public ClearGridFlyoutViewModel(ITimingServiceClient timingServiceClient) : base("ClearGrid",
                                                                                         "Clear grid",
                                                                                         Position.Left)
        {
            _timingServiceClient = timingServiceClient;
        }

        public string Message
        {
            get => _message;
            set => Set(ref _message,
                       value);
        }

        public void Show(int sessionId)
        {
            _sessionId = sessionId;
            Message = null;
            IsOpen = true;
        }

        public async Task ClearGrid()
        {
            try
            {
                // Resetting Message before the call means only this attempt's error can be shown.
                Message = null;

                var response = await _timingServiceClient.ClearSessionGrid(_sessionId);

                if (response.Success)
                {
                    IsOpen = false;
                }
                else
                {
                    Message = response.Error;
                }
            }
            catch (Exception e)
            {
                Message = e.Message;
            }
        }

        public void Cancel()
        {
            IsOpen = false;
        }
    }
}
