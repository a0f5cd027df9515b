/*
 * One timing setting: a typed key with its value kept as a string.
 */
using ObriNo.Core.Enums;

namespace ObriNoService.Contracts.Dto
{
    public class TimingSettingInfo
    {
        public TimingSettingKey Key { get; set; }
        public string Value { get; set; }
    }
}
