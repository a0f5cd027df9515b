/*
 * Runs a flyout that regenerates an event's heat grids through the timing service and then calls a
 * print callback given by the caller. Show stores the event id, groups and callback, clears the
 * error and opens the flyout. Regenerate sets Processing for the whole operation, which disables
 * both ClearGridEnabled and CancelEnabled while it runs. If generation fails, the flyout stays
 * open with the error text.
 */
using System;
using System.Threading.Tasks;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto;
using MahApps.Metro.Controls;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public class RegenerateHeatGridsFlyoutViewModel : FlyoutBaseViewModel, IRegenerateHeatGridsFlyoutViewModel
    {
        private readonly ITimingServiceClient _timingServiceClient;

        private string _errorMessage;

        private int _eventId;
        private CompetitorGroupInfo[] _groups;
        /// <summary>
        /// The callback is given by the caller in Show and is awaited only after the grids were
        /// generated successfully.
        /// </summary>
        private Func<Task> _printHeatGrids;
        private bool _processing;

        public RegenerateHeatGridsFlyoutViewModel(ITimingServiceClient timingServiceClient)
            : base("RegenerateHeatGrids", "Regenerate Heat Grids", Position.Left)
        {
            _timingServiceClient = timingServiceClient;
        }

        public string ErrorMessage
        {
            get { return _errorMessage; }
            set { Set(ref _errorMessage, value, "ErrorMessage"); }
        }

        /// <summary>
        /// The setter also raises change notices for both derived flags, so the bound controls
        /// enable and disable together.
        /// </summary>
        public bool Processing
        {
            get { return _processing; }
            set
            {
                Set(ref _processing, value, "Processing");
                NotifyOfPropertyChange("ClearGridEnabled");
                NotifyOfPropertyChange("CancelEnabled");
            }
        }

        public bool ClearGridEnabled => !Processing;
        public bool CancelEnabled => !Processing;

        public void Show(int eventId, CompetitorGroupInfo[] groups, Func<Task> printHeatGrids)
        {
            _eventId = eventId;
            _groups = groups;
            _printHeatGrids = printHeatGrids;
            // Show sets ErrorMessage to an empty string, while Regenerate sets it to null.
            // Processing is reset here along with the error.
            ErrorMessage = "";
            Processing = false;
            IsOpen = true;
        }
        
        public async Task Regenerate()
        {
            // If an exception is thrown, Processing is reset and the exception message is shown
            // as the error.
            try
            {
                ErrorMessage = null;
                Processing = true;

                var response = await _timingServiceClient.GenerateHeatGrids(_eventId, _groups);
                if (response.Success)
                {
                    // The flyout closes before printing. If the print callback throws, the catch
                    // still sets ErrorMessage and clears Processing, but the flyout is already
                    // closed.
                    IsOpen = false;
                    await _printHeatGrids();
                    Processing = false;
                }
                else
                {
                    // The message is "Unable to generate grids." followed by a new line and the
                    // service's error text.
                    ErrorMessage = "Unable to generate grids." + Environment.NewLine + response.Error;
                    Processing = false;
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = "Unable to generate grids." + Environment.NewLine + ex.Message;
                Processing = false;
            }
        }

        public void Cancel()
        {
            IsOpen = false;
        }
    }
}
