using ObriNo.Core.Model;
using ObriNo.UI.Extensions;
using ObriNoService.Contracts.Dto;

namespace ObriNo.UI.CommonViewModels
{
    /// <summary>
    /// A time of a result row, shown to the precision of its class; no time shows as empty.
    /// </summary>
    public class TimeStampViewModel
    {
        private readonly TimeStampPrecisionInfo _precision;

        public TimeStampViewModel(TimeStamp? timeStamp, TimeStampPrecisionInfo precision)
        {
            TimeStamp = timeStamp;
            _precision = precision;
        }

        public TimeStamp? TimeStamp { get; }

        public override string ToString()
        {
            return TimeStamp.HasValue ? TimeStamp.Value.ToString(_precision.ToPrecision()) : string.Empty;
        }
    }
}
