/*
 * Describes a track: its identity, layout settings and grid type strings, its lap records and its
 * ordered flag points. Records are added from confirmed results and looked up by class and
 * subclass key, fastest lap first and earliest set on a tie. Two tracks are equal when their Codes
 * match, for Equals, GetHashCode and both operators.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core.Model;

namespace RaceManagement.Core.Model;

public class Track : IEntity
{
    public static readonly string TwoByTwo = "2x2";
    public static readonly string ThreeByTwo = "3x2";
    public static readonly string ThreeByThree = "3x3";
    /// <summary>
    /// These build on the base layouts with a pole side letter, for example 2x2R and 3x2L.
    /// </summary>
    public static readonly string TwoByTwoPoleOnRight = $"{TwoByTwo}R";
    public static readonly string TwoByTwoPoleOnLeft = $"{TwoByTwo}L";
    public static readonly string ThreeByTwoPoleOnRight = $"{ThreeByTwo}R";
    public static readonly string ThreeByTwoPoleOnLeft = $"{ThreeByTwo}L";

    /// <summary>
    /// Only the four variants with a pole side are listed; the bare 2x2 and 3x2 strings and 3x3 are
    /// not.
    /// </summary>
    public static readonly IEnumerable<string> GridTypes = new[]
    {
        TwoByTwoPoleOnRight,
        TwoByTwoPoleOnLeft,
        ThreeByTwoPoleOnRight,
        ThreeByTwoPoleOnLeft
    };

    public virtual int Id { get; set; }
    public virtual string Code { get; set; }
    public virtual string Name { get; set; }
    public virtual int Length { get; set; }
    public virtual string GridType { get; set; }
    public virtual bool ShortcutOnFirstLap { get; set; }
    public virtual bool StartLineAfterLoop { get; set; }
    public virtual TimeStamp? MinimumLaptime { get; set; }

    IList<TrackRecord> _trackRecords = new List<TrackRecord>();
    public virtual IEnumerable<TrackRecord> TrackRecords => _trackRecords;

    /// <summary>
    /// An empty sequence is returned when no flag point has been added. Otherwise the points come
    /// back sorted by Sequence, whatever order they were added in.
    /// </summary>
    public virtual IEnumerable<TrackFlagPoint> FlagPoints => _flagPoints?.OrderBy(fp => fp.Sequence) ?? Enumerable.Empty<TrackFlagPoint>();

    public virtual string CircuitMap { get; set; }

    public virtual TrackRecord AddRecord(ConfirmedResult result)
    {
        var raceStart = result.Session;
        // The record time is the race start time plus the milliseconds between the race-start
        // timestamp and the best-lap timestamp. For example, a 14:00 start with a difference of
        // 90000 gives 14:01:30. If either start value is missing, today's date at midnight is used
        // instead.
        var whenSet = raceStart.RaceStartTime == null || raceStart.RaceStartTimestamp == null
            ? DateTime.Today
            : result.Session.RaceStartTime.Value.Add(TimeSpan.FromMilliseconds((result.BestLapTimestamp - raceStart.RaceStartTimestamp.Value).LongValue));
        var trackRecord = new TrackRecord
        {
            Track = this,
            Class = result.RaceCompetitor.EventCompetitor.Competitor.RaceClass,
            SubClass = result.SubClass,
            WhenSet = whenSet,
            LapTime = result.BestLapTime,
            CompetitorName = result.Name
        };

        _trackRecords.Add(trackRecord);

        return trackRecord;
    }

    public virtual void DeleteTrackRecord(TrackRecord record)
    {
        _trackRecords.Remove(record);
    }

    /// <summary>
    /// For each record key, this gives the fastest lap time among that key's records.
    /// </summary>
    public virtual IDictionary<string, TimeStamp> GetRecordsByClass()
    {
        var groupedRecords = (TrackRecords ?? Enumerable.Empty<TrackRecord>()).ToLookup(x => x.Key);
        return groupedRecords.ToDictionary(x => x.Key, x => x.OrderBy(r => r.LapTime).ThenBy(r => r.WhenSet).Select(r => r.LapTime).FirstOrDefault());
    }

    public virtual TrackRecord GetClassRecord(RaceClass raceClass, string subClass)
    {
        return GetClassRecords(raceClass, subClass).FirstOrDefault();
    }

    public virtual IEnumerable<TrackRecord> GetClassRecords(RaceClass raceClass, string subClass)
    {
        var key = TrackRecord.BuildKey(raceClass, subClass);
        // Records match when the key built from their class and subclass equals the key built from
        // the arguments.
        var items = TrackRecords?.Where(r => TrackRecord.BuildKey(r.Class, r.SubClass) == key) ?? Enumerable.Empty<TrackRecord>();
        return items.OrderBy(r => r.LapTime).ThenBy(r => r.WhenSet);
    }

    IList<TrackFlagPoint> _flagPoints;

    public virtual void AddFlagPoint(TrackFlagPoint flagPoint)
    {
        if (_flagPoints == null)
        {
            _flagPoints = new List<TrackFlagPoint>();
        }
        _flagPoints.Add(flagPoint);
    }

    /// <summary>
    /// Removing from a list that was never created first creates an empty one, so the call does
    /// nothing and does not throw.
    /// </summary>
    public virtual void RemoveTrackPoint(TrackFlagPoint flagPoint)
    {
        if (_flagPoints == null)
        {
            _flagPoints = new List<TrackFlagPoint>();
        }
        _flagPoints.Remove(flagPoint);
    }

    #region "Equality members"

    public override bool Equals(object obj)
    {
        if (obj is Track track)
        {
            return track.Code.Equals(Code);
        }
        return false;
    }

    public override int GetHashCode()
    {
        return Code.GetHashCode();
    }

    public static bool operator ==(Track t1, Track t2)
    {
        // Casting to object compares references and avoids calling this operator again
        // recursively.
        if (((object)t1) == null && ((object)t2) == null)
        {
            return true;
        }

        if (((object)t1) == null || ((object)t2) == null)
        {
            return false;
        }

        return t1.Equals(t2);
    }

    public static bool operator !=(Track t1, Track t2)
    {
        return !(t1 == t2);
    }

    #endregion "Equality members"
}
