/*
 * Wraps a TimeSpan in a TimeStamp through the TimeStamp constructor, as an extension method.
 */
using ObriNo.Core.Model;
using System;

namespace ObriNoService.Extensions
{
    public static class TimeStampExtensions
    {
        public static TimeStamp ToTimeStamp(this TimeSpan time)
        {
            return new TimeStamp(time);
        }
    }
}
