/*
 * Backs a left-side flyout that registers one competitor for an arrive-and-drive event. Show
 * stores the event id, start time and default run duration, then resets the form and opens it.
 * Each of the three editable properties re-raises CanApply, which gates both Apply and the Enter
 * key handler. Apply builds a schedule of runs and sends it with the name to the timing service,
 * clearing the name only on success.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ObriNo.Core.Extensions;
using ObriNo.Core.Model;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using MahApps.Metro.Controls;

namespace ObriNo.UI.Modules.Events.EventTypes.ArriveAndDrive
{
  public class AddCompetitorRegistrationViewModel : FlyoutBaseViewModel, IAddCompetitorRegistrationViewModel
  {
    private readonly ITimingServiceClient _timingServiceClient;
    private int _eventId;
    private int _numberOfRuns;
    private SessionDuration _runDuration;
    private string _competitorName;
    private DateTime _startTime;
    private SessionDuration _defaultRunDuration;

    public AddCompetitorRegistrationViewModel(ITimingServiceClient timingServiceClient) : base("AddCompetitor", "Add competitor", Position.Left)
    {
      _timingServiceClient = timingServiceClient;
    }

    public void Show(int eventId, SessionDuration defaultRunDuration, DateTime startTime)
    {
      _eventId = eventId;
      _startTime = startTime;
      _defaultRunDuration = defaultRunDuration;
      CompetitorName = string.Empty;
      RunDuration = _defaultRunDuration;
      NumberOfRuns = 1;
      IsOpen = true;
    }

    public string CompetitorName
    {
      get => _competitorName;
      set
      {
        Set(ref _competitorName, value);
        NotifyOfPropertyChange(nameof(CanApply));
      }
    }

    public SessionDuration RunDuration
    {
      get => _runDuration;
      set
      {
        Set(ref _runDuration, value);
        NotifyOfPropertyChange(nameof(CanApply));
      }
    }

    public int NumberOfRuns
    {
      get => _numberOfRuns;
      set
      {
        Set(ref _numberOfRuns, value);
        NotifyOfPropertyChange(nameof(CanApply));
      }
    }

    public async Task Apply()
    {
      // The first run starts at the later of the event start time and the current time passed
      // through RoundUp(5).
      var firstSessionStartTime = DateTime.Now.RoundUp(5);

      if (_startTime > firstSessionStartTime)
        firstSessionStartTime = _startTime;

      var runDuration = RunDuration.ToTimeSpan();
      // Each run starts two run lengths after the previous one, leaving a gap equal to one run;
      // for example, three 10-minute runs from 14:00 start at 14:00, 14:20 and 14:40. Only the
      // time of day is sent, and the minute offset is truncated to whole minutes.
      var sessions =
        Enumerable.Range(1, NumberOfRuns)
          .Select(x => new ObriNoService.Contracts.Command.RegisterArriveAndDriveArgs.SessionBookingInfo
            {
              StartTime = firstSessionStartTime.AddMinutes((int) ((x - 1) * 2 * runDuration.TotalMinutes)).TimeOfDay,
              SessionDuration = RunDuration.EditValue
            })
          .ToArray();

      var result = await _timingServiceClient.RegisterArriveAndDrive(_eventId, CompetitorName, sessions);

      if (!result.Success)
      {
        ShowError(result.Error);
        return;
      }

      // An empty name makes CanApply false, so pressing Enter again does nothing until a new name
      // is typed.
      CompetitorName = string.Empty;
    }

    private void ShowError(string error)
    {
    }

    public bool CanApply
      => !string.IsNullOrWhiteSpace(CompetitorName)
         && RunDuration != null
         && RunDuration.HasValue
         && NumberOfRuns > 0;

    public async Task HandleEnter(Key key)
    {
      // Keys other than Return, or Return while the form is invalid, do nothing.
      if (key == Key.Return && CanApply)
        await Apply();
    }
  }

  public partial interface IAddCompetitorRegistrationViewModel : IFlyoutBaseViewModel
  {
    string CompetitorName { get; set; }
    SessionDuration RunDuration { get; set; }
    int NumberOfRuns { get; set; }
    bool CanApply { get; }
  }
}
