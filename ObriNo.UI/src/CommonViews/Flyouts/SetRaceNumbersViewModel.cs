/*
 * Drives a left-side flyout for editing the race numbers of an event's race sessions. Show stores
 * the event id, opens the flyout and loads the sessions from the timing service. Save sends every
 * listed session's number for that stored event and reloads on success, so Show must run before
 * Save. Failures during Save are reported through ErrorMessage.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using Caliburn.Micro;
using MahApps.Metro.Controls;

namespace ObriNo.UI.CommonViews.Flyouts
{
  public class SetRaceNumbersViewModel : FlyoutBaseViewModel, ISetRaceNumbersViewModel
  {
    private readonly ITimingServiceClient _timingServiceClient;
    private string _errorMessage;
    private int _eventId;
    private bool _showLoadingMessage;

    public SetRaceNumbersViewModel(ITimingServiceClient timingServiceClient)
      : base("SetRaceNumbers", "Set race numbers", Position.Left)
    {
      _timingServiceClient = timingServiceClient;
      Sessions = new BindableCollection<SessionRaceNumberViewModel>();
    }

    public IObservableCollection<SessionRaceNumberViewModel> Sessions { get; }

    public bool ShowLoadingMessage
    {
      get => _showLoadingMessage;
      set => Set(ref _showLoadingMessage, value);
    }

    public string ErrorMessage
    {
      get => _errorMessage;
      set
      {
        Set(ref _errorMessage, value);
        // ShowErrorMessage depends on ErrorMessage, so its binding is refreshed on every
        // assignment.
        NotifyOfPropertyChange(nameof(ShowErrorMessage));
      }
    }

    public bool ShowErrorMessage => !string.IsNullOrWhiteSpace(ErrorMessage);

    public async Task Show(int eventId)
    {
      _eventId = eventId;
      IsOpen = true;
      ShowLoadingMessage = true;
      await ReloadSessions(eventId);
      ShowLoadingMessage = false;
    }

    private async Task ReloadSessions(int eventId)
    {
      try
      {
        var result = await _timingServiceClient.GetEventSessionList(eventId);
        // The list is cleared only after a successful response, so a failed call leaves the
        // previous sessions in place.
        if (result.Success)
        {
          Sessions.Clear();
          // Only Race sessions are listed, ordered by scheduled start time.
          foreach (var event_ in result.Sessions.Where(s =>
            s.Type == ObriNoService.Contracts.Dto.SessionListTypeInfo.Race).OrderBy(x=>x.ScheduledStartTime))
            Sessions.Add(new SessionRaceNumberViewModel(event_.Id, event_.Name, event_.ScheduledStartTime,
              event_.RaceNumber));
        }
      }
      catch (Exception)
      {
      }
    }

    public async Task Save()
    {
      try
      {
        ErrorMessage = string.Empty;
        // Each session's RaceNumberValue is sent, so a blank field goes as null.
        var result = await _timingServiceClient.SetRaceNumbers(_eventId,
          Sessions.Select(s =>
            new ObriNoService.Contracts.Command.SessionRaceNumberInfo
            {
              SessionId = s.SessionId,
              RaceNumber = s.RaceNumberValue
            }).ToArray());
        if (result.Success)
        {
          // Reloading replaces the rows with what the service now holds.
          await ReloadSessions(_eventId);
        }
        else
        {
          ErrorMessage = result.Error;
        }
      }
      catch (Exception ex)
      {
        ErrorMessage = ex.Message;
      }
    }
  }
}
