/*
 * Holds one lap's timing data for display and editing, and reports status edits back through a
 * callback supplied by the creator. Changing Status invokes that callback with LapPassingId and
 * the new status, while the other properties only raise change notifications. FormattedLapTime
 * picks its format from Source and the stored precision.
 */
using System;
using System.Threading.Tasks;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using ObriNo.Core.UI.Infrastructure;
using ObriNoService.Contracts.Dto;

namespace ObriNo.UI.CommonViews.Flyouts
{
  public class LapViewModel : NotifyObject
  {
    /// <summary>
    /// Called with LapPassingId and the new status when Status changes after construction. The
    /// constructor writes _status directly, so the initial status does not trigger it.
    /// </summary>
    private readonly Func<long, LapStatus, Task> _statusChanged;
    private TimeStamp.Precision _precision;
    private LapStatus _status;
    private LapPitStatus _pitStatus;
    private bool _lapTimeDisallowed;
    private double _signal;
    private short _hits;

    public LapViewModel(Func<long, LapStatus, Task> statusChanged, 
      int lapNumber, 
      LapStatus status,
      long lapPassingId
    )
    {
      _statusChanged = statusChanged;
      LapNumber = lapNumber;
      _status = status;
      LapPassingId = lapPassingId;
    }

    public int LapNumber { get; set; }

    public LapStatus Status
    {
      get { return _status; }
      set
      {
        // The callback runs only when Set reports that the value changed, so assigning the same
        // status twice sends nothing.
        if (Set(ref _status, value))
        {
          _statusChanged(this.LapPassingId, value);
        }
      }
    }

    public LapSource Source { get; set; }

    public TimeStamp LapTime { get; set; }

    public LapPitStatus PitStatus
    {
      get { return _pitStatus; }
      set
      {
        this._pitStatus = value;
        // ViaPit is derived from PitStatus, so bindings to ViaPit are told to refresh here.
        NotifyOfPropertyChange(nameof(ViaPit));
      }
    }

    public bool ViaPit => PitStatus != LapPitStatus.None;

    public string FormattedLapTime
    {
      get
      {
        // Provided laps use the time's default text with an " (M)" suffix and ignore _precision.
        // For all other laps, the stored precision decides how the time is formatted.
        if (this.Source.HasFlag(LapSource.Provided))
        {
          return $"{LapTime} (M)";
        }
        else
        {
          return this.LapTime.ToString(this._precision);
        }
      }
    }

    public int Transponder { get; set; }
    public long LapPassingId { get; set; }

    public short Hits
    {
      get
      {
        return _hits;
      }
      set
      {
        Set(ref _hits, value);
      }
    }

    public double Signal
    {
      get
      {
        return _signal;
      }
      set
      {
        Set(ref _signal, value);
      }
    }

    public bool LapTimeDisallowed
    {
      get => _lapTimeDisallowed;
      set => Set(ref _lapTimeDisallowed, value);
    }

    public TimeStampPrecisionInfo Precision
    {
      // The two enum types are converted by their underlying numeric value, so their members must
      // keep matching values.
      get => (TimeStampPrecisionInfo)_precision;
      set => _precision = (TimeStamp.Precision)value;
    }
  }
}
