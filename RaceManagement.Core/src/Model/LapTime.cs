/*
 * Holds a lap time taken from a primary source with a fallback. Time and Timestamp take the
 * primary value first, then the fallback, then zero.
 */
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Model;

namespace RaceManagement.Core.Model
{
  public struct LapTime
  {
    /// <summary>
    /// Beam-only lap time: the primary values are null and FallbackTime is zero. HasValue is false,
    /// and Timestamp returns the beam timestamp when it is non-null.
    /// </summary>
    public LapTime(TimingSource primarySource, TimeStamp? beamTimeStamp) :
      this(
        primarySource,
        null,
        null,
        TimeStamp.Zero,
        beamTimeStamp)
    {

    }

    public LapTime(
      TimingSource primarySource,
      TimeStamp? primaryTime, 
      TimeStamp? primaryTimestamp,
      TimeStamp? fallbackTime,
      TimeStamp? fallbackTimestamp)
    {
      Fallback = false;
      PrimarySource = primarySource;
      PrimaryTime = primaryTime;
      PrimaryTimeStamp = primaryTimestamp;
      FallbackTime = fallbackTime;
      FallbackTimeStamp = fallbackTimestamp;
    }

    public static LapTime Zero { get; } = new LapTime(
      TimingSource.Passing,
      TimeStamp.Zero,
      TimeStamp.Zero,
      TimeStamp.Zero,
      TimeStamp.Zero);

    /// <summary>
    /// Neither constructor sets this to true; only callers can.
    /// </summary>
    public bool Fallback { get; set; }

    public TimingSource PrimarySource { get; }
    
    public TimeStamp? PrimaryTime { get; }
    
    public TimeStamp? PrimaryTimeStamp { get; }

    public TimeStamp? FallbackTime { get; }

    public TimeStamp? FallbackTimeStamp { get; }

    public TimeStamp Time => PrimaryTime ?? FallbackTime ?? TimeStamp.Zero;

    public TimeStamp Timestamp => PrimaryTimeStamp ?? FallbackTimeStamp ?? TimeStamp.Zero;

    /// <summary>
    /// Comparing a null TimeStamp is false, so a missing primary time counts as no value. A zero
    /// time does too.
    /// </summary>
    public bool HasValue => (PrimaryTime > TimeStamp.Zero) || (FallbackTime > TimeStamp.Zero);

    public long LongValue => Time.LongValue;

    public string ToString(TimeStamp.Precision precision) => Time.ToString(precision);
  }
}
