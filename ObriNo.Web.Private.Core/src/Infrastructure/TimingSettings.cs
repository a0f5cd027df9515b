using System.Linq;
using System.Threading.Tasks;
using ObriNo.Core.Enums;
using ObriNoService.Client;

namespace ObriNo.Web.Private.Core.Infrastructure
{
    public class TimingSettings : ITimingSettings
    {
        private readonly ITimingServiceClient _timingServiceClient;

        public TimingSettings(ITimingServiceClient timingServiceClient)
        {
            _timingServiceClient = timingServiceClient;
        }

        /// <summary>
        /// The timing service's TimingName setting; empty when the service does not answer or has
        /// none.
        /// </summary>
        public async Task<string> GetTimingName()
        {
            var response = await _timingServiceClient.GetAllSettings();

            return response.Success
                ? response.Settings.FirstOrDefault(s => s.Key == TimingSettingKey.TimingName)?.Value ?? string.Empty
                : string.Empty;
        }
    }
}
