/*
 * Show loads a service item's id, code, description, interval type and interval into the form and
 * opens the panel. Save sends all of them under that id to the maintenance service. A successful
 * reply closes the panel, while a failed reply or an exception leaves it open with the text in
 * ErrorMessage. Each of the four edited fields feeds CanSave, so each setter refreshes it. The id
 * is set only by Show, so Save must follow a Show.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto.Maintenance;
using MahApps.Metro.Controls;

namespace ObriNo.UI.Modules.Maintenance.Flyouts
{
    /// <summary>
    /// Edits a kart service item: its code, description and how often it is due.
    /// </summary>
    public class EditServiceItemFlyoutViewModel : FlyoutBaseViewModel, IEditServiceItemFlyoutViewModel
    {
        private readonly ITimingServiceClient _timingServiceClient;
        private int _serviceItemId;
        private string _code;
        private string _description;
        private ServiceIntervalTypeInfo _selectedIntervalType;
        private int _interval;
        private string _errorMessage;

        public EditServiceItemFlyoutViewModel(ITimingServiceClient timingServiceClient)
            : base("EditServiceItem", "Service item", Position.Left)
        {
            _timingServiceClient = timingServiceClient;
            // Enum.GetValues lists every named member, so names that share a value would appear
            // twice. Distinct keeps one entry per value.
            IntervalTypes = Enum.GetValues(typeof(ServiceIntervalTypeInfo)).Cast<ServiceIntervalTypeInfo>().Distinct().ToArray();
        }

        public ServiceIntervalTypeInfo[] IntervalTypes { get; }

        public string Code
        {
            get => _code;
            set
            {
                Set(ref _code, value);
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

        public ServiceIntervalTypeInfo SelectedIntervalType
        {
            get => _selectedIntervalType;
            set
            {
                Set(ref _selectedIntervalType, value);
                // The interval type matters to CanSave. For example, type None with an interval of
                // 0 can be saved, but any other type needs an interval of at least 1.
                NotifyOfPropertyChange(nameof(CanSave));
            }
        }

        public int Interval
        {
            get => _interval;
            set
            {
                Set(ref _interval, value);
                // Refreshed here as well, because raising the interval from 0 to 1 can enable
                // saving.
                NotifyOfPropertyChange(nameof(CanSave));
            }
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            set => Set(ref _errorMessage, value);
        }

        /// <summary>
        /// As when adding, an interval is needed unless the item has no interval type.
        /// </summary>
        public bool CanSave => !string.IsNullOrWhiteSpace(Code) && !string.IsNullOrWhiteSpace(Description)
                               && (SelectedIntervalType == ServiceIntervalTypeInfo.None || Interval > 0);

        public void Show(ServiceItemViewModel item)
        {
            _serviceItemId = item.ServiceItemId;
            Code = item.Code;
            Description = item.Name;
            SelectedIntervalType = item.IntervalType;
            // The type is set before the interval, and CanSave is recomputed after each one, so
            // the final state reflects both values.
            Interval = item.ServiceInterval;
            ErrorMessage = null;
            IsOpen = true;
        }

        public async Task Save()
        {
            // Cleared before the call so that a stale error is not shown beside the new result.
            ErrorMessage = null;
            try
            {
                // The interval is sent even when the type is None.
                var response = await _timingServiceClient.Maintenance.UpdateServiceItem(_serviceItemId, Code, Description, SelectedIntervalType, Interval);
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
