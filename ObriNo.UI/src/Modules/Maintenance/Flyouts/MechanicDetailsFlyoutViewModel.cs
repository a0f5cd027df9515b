/*
 * Show fills the form from a mechanic, titles the panel by whether the id is above zero, and opens
 * it. Save chooses its call by the same test: an existing mechanic is updated with its name and
 * archived flag, while a new one is added with its name only. Both replies are reduced to a
 * success flag and an error text, so a single branch either closes the panel or shows the error.
 */
using System;
using System.Threading.Tasks;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using MahApps.Metro.Controls;

namespace ObriNo.UI.Modules.Maintenance.Flyouts
{
    /// <summary>
    /// Adds a mechanic (id 0) or edits a mechanic's name and archived state.
    /// </summary>
    public class MechanicDetailsFlyoutViewModel : FlyoutBaseViewModel, IMechanicDetailsFlyoutViewModel
    {
        private readonly ITimingServiceClient _timingServiceClient;
        private int _mechanicId;
        private string _mechanicName;
        private bool _archived;
        private string _errorMessage;

        public MechanicDetailsFlyoutViewModel(ITimingServiceClient timingServiceClient)
            : base("MechanicDetails", "Mechanic", Position.Left)
        {
            _timingServiceClient = timingServiceClient;
        }

        public string MechanicName
        {
            get => _mechanicName;
            set
            {
                Set(ref _mechanicName, value);
                // Only the name decides whether saving is allowed.
                NotifyOfPropertyChange(nameof(CanSave));
            }
        }

        public bool Archived
        {
            get => _archived;
            set => Set(ref _archived, value);
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            set => Set(ref _errorMessage, value);
        }

        public bool CanSave => !string.IsNullOrWhiteSpace(MechanicName);

        public void Show(MechanicViewModel mechanic)
        {
            _mechanicId = mechanic.Id;
            MechanicName = mechanic.Name;
            Archived = mechanic.Archived;
            ErrorMessage = null;
            // A mechanic with id 12 gives "Edit mechanic" and later an update. Id 0 gives "Add
            // mechanic" and later an add.
            Header = mechanic.Id > 0 ? "Edit mechanic" : "Add mechanic";
            IsOpen = true;
        }

        /// <summary>
        /// The list follows from the service's mechanic notifications; a failure keeps the panel
        /// open with the error.
        /// </summary>
        public async Task Save()
        {
            // Cleared before the call so that a stale error is not shown beside the new result.
            ErrorMessage = null;
            try
            {
                bool success;
                string error;
                if (_mechanicId > 0)
                {
                    var response = await _timingServiceClient.Maintenance.UpdateMechanic(_mechanicId, MechanicName, Archived);
                    success = response.Success;
                    error = response.Error;
                }
                else
                {
                    // Adding sends only the name, so an Archived tick on a new mechanic is not
                    // sent.
                    var response = await _timingServiceClient.Maintenance.AddMechanic(MechanicName);
                    success = response.Success;
                    error = response.Error;
                }

                if (success)
                {
                    IsOpen = false;
                }
                else
                {
                    ErrorMessage = error;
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
