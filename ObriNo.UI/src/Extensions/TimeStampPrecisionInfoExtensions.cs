using ObriNo.Core.Model;
using ObriNoService.Contracts.Dto;

namespace ObriNo.UI.Extensions
{
    public static class TimeStampPrecisionInfoExtensions
    {
        /// <summary>
        /// The TimeStamp precision of a class precision; both count the digits after the second.
        /// </summary>
        public static TimeStamp.Precision ToPrecision(this TimeStampPrecisionInfo precision)
        {
            switch (precision)
            {
                case TimeStampPrecisionInfo.Tenths:
                    return TimeStamp.Precision.Tenths;
                case TimeStampPrecisionInfo.Hundredths:
                    return TimeStamp.Precision.Hundredths;
                default:
                    return TimeStamp.Precision.Thousandths;
            }
        }
    }
}
