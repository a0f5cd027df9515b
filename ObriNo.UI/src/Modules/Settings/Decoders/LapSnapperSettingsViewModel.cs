/*
 * Fills a bindable list of lap-snapper devices from the timing service's decoder client when
 * Initialize is awaited. The list is replaced only when the result reports success; a failed
 * result or an exception leaves it as it was. IsValid always returns true, so this details panel
 * never blocks saving.
 */
namespace ObriNo.UI.Modules.Settings.Decoders
{
    using System;
    using ObriNoService.Client;
    using ObriNoService.Contracts.Dto.Decoder;
    using Caliburn.Micro;
    using Core.UI.Infrastructure;

  

    public class LapSnapperSettingsViewModel : NotifyObject, IDecoderSpecificDetailsViewModel
    {
        private readonly ITimingServiceClient _timingServiceClient;

        public LapSnapperSettingsViewModel(ITimingServiceClient timingServiceClient)
        {
            _timingServiceClient = timingServiceClient;

            this.Devices = new BindableCollection<LapSnapperDevice>();
        }

        public bool IsValid()
        {
            return true;
        }

        public IObservableCollection<LapSnapperDevice> Devices { get; }

        public async System.Threading.Tasks.Task Initialize()
        {
            try
            {
                var result = await _timingServiceClient.Decoder.FindLapSnapperDevices();

                if (result.Success)
                {
                    // Clearing before AddRange makes a repeated Initialize replace the list rather
                    // than append duplicates.
                    this.Devices.Clear();
                    this.Devices.AddRange(result.Devices);
                }
            }
            catch (Exception exception)
            {
                // Swallow if it fails, is not critical
            }
        }
    }
}
