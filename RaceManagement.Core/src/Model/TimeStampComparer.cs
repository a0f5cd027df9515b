/*
 * Sorts TimeStamp values in ascending order by comparing only their TotalSeconds.
 */
using System;
using System.Collections.Generic;
using ObriNo.Core.Model;

namespace RaceManagement.Core.Model;

public class TimeStampComparer : IComparer<TimeStamp>
{
    public int Compare(TimeStamp x, TimeStamp y)
    {
        return x.TotalSeconds.CompareTo(y.TotalSeconds);
    }
}
