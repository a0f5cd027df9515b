/*
 * Immutable value for one lap: its time, its lap number, the latest start/finish timestamp and
 * whether the lap may count as a best lap.
 */
using ObriNo.Core.Model;

namespace RaceManagement.Core.Model;

public struct BestLapInfo
{
    public BestLapInfo(TimeStamp lapTime, short lapNumber, TimeStamp latestSfTimestamp, bool eligableForBestLap)
    {
        LapTime = lapTime;
        LapNumber = lapNumber;
        LatestSfTimestamp = latestSfTimestamp;
        EligableForBestLap = eligableForBestLap;
    }

    public TimeStamp LapTime { get; }

    public short LapNumber { get; }

    public TimeStamp LatestSfTimestamp { get; }

    public bool EligableForBestLap { get; }
}
