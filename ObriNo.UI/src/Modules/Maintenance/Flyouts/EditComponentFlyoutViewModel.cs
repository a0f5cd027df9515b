/*
 * Show copies a component's id, code and name into the form and opens the panel. Save sends the
 * edited code and description under that id to the maintenance service. A successful reply closes
 * the panel, while a failed reply or an exception leaves it open with the text in ErrorMessage.
 * Save depends on Show having run first, because the id is set nowhere else.
 */
using System;
using System.Threading.Tasks;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using MahApps.Metro.Controls;

namespace ObriNo.UI.Modules.Maintenance.Flyouts
{
    /// <summary>
    /// Edits a kart component's code and description.
    /// </summary>
    public class EditComponentFlyoutViewModel : FlyoutBaseViewModel, IEditComponentFlyoutViewModel
    {
        private readonly ITimingServiceClient _timingServiceClient;
        private int _componentId;
        private string _code;
        private string _description;
        private string _errorMessage;

        public EditComponentFlyoutViewModel(ITimingServiceClient timingServiceClient)
            : base("EditComponent", "Component", Position.Left)
        {
            _timingServiceClient = timingServiceClient;
        }

        public string Code
        {
            get => _code;
            set
            {
                Set(ref _code, value);
                // CanSave reads both text fields, so each setter refreshes it. A blank or
                // whitespace-only code or description disables saving.
                NotifyOfPropertyChange(nameof(CanSave));
            }
        }

        public string Description
        {
            get => _description;
            set
            {
                Set(ref _description, value);
                NotifyOfPropertyChange(nameof(CanSave));
            }
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            set => Set(ref _errorMessage, value);
        }

        public bool CanSave => !string.IsNullOrWhiteSpace(Code) && !string.IsNullOrWhiteSpace(Description);

        public void Show(ComponentViewModel component)
        {
            _componentId = component.ComponentId;
            Code = component.Code;
            // The component's name becomes the description field.
            Description = component.Name;
            ErrorMessage = null;
            IsOpen = true;
        }

        public async Task Save()
        {
            // Cleared before the call so that a stale error is not shown beside the new result.
            ErrorMessage = null;
            try
            {
                var response = await _timingServiceClient.Maintenance.UpdateKartComponent(_componentId, Code, Description);
                if (response.Success)
                {
                    IsOpen = false;
                }
                else
                {
                    ErrorMessage = response.Error;
                }
            }
            catch (Exception e)
            {
                ErrorMessage = e.Message;
            }
        }

        public void Cancel()
        {
            IsOpen = false;
        }
    }
}
