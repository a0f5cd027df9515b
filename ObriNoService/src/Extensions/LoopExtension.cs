/*
 * Builds the decoder loop-settings DTO from a loop by copying its fields one-to-one. A loop with
 * no decoder gets decoder id 0 and empty connection details.
 */
using ObriNoService.Contracts.Dto.Decoder;
using RaceManagement.Core.Model;

namespace ObriNoService.Extensions
{
    public static class LoopExtension
    {
        public static LoopSettingsInfo ToLoopSettingsInfo(this Loop loop)
        {
            // The loop itself must not be null, because reading its Id would throw
            // NullReferenceException.
            return new LoopSettingsInfo
            {
                 LoopId= loop.Id,
                 Name= loop.Name,
                 LoopType= loop.LoopType,
                 Sequence= loop.Sequence,
                 Disabled= loop.Disabled,
                 DecoderId= loop.Decoder== null ? 0 : loop.Decoder.Id,
                 DecoderConnectionDetails= loop.Decoder== null ? string.Empty: loop.Decoder.ConnectionDetails,
                 Photocell1Channel= loop.Photocell1Channel,
                 Photocell2Channel= loop.Photocell2Channel,
                 ManTriggerChannel = loop.ManTriggerChannel,
                 TimeSyncChannel = loop.TimeSyncChannel
            };
        }
    }
}
