/*
 * Backs a confirmation view for removing a transponder or kart assignment from a race competitor
 * in a session. Initialize must be called first: it stores the ids, the service client and the
 * close action, and it switches the wording between transponder and kart. UnassignTransponder then
 * calls the service and closes the view only when the call succeeds.
 */
using System;
using System.Threading.Tasks;
using ObriNo.Core.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;

namespace ObriNo.UI.CommonViews.Flyouts
{
  public class UnassignTransponderViewModel : NotifyObject
  {
    private Action _closeAction;

    private int _raceCompetitorId;
    private int _sessionId;
    private bool _isOwnerDriver;
    private ITimingServiceClient _timingServiceClient;
    private int _transponderNumber;
    private string _unassignText;
    private string _kartNumber;
    private bool _showKartNumber;
    private bool _showTransponderNumber;
    private string _typeText;

    public int TransponderNumber
    {
      get => _transponderNumber;
      set => Set(ref _transponderNumber, value);
    }

    public bool ShowTransponderNumber
    {
      get => _showTransponderNumber;
      set => Set(ref _showTransponderNumber, value);
    }

    public string KartNumber
    {
      get => _kartNumber;
      set => Set(ref _kartNumber, value);
    }

    public bool ShowKartNumber
    {
      get => _showKartNumber;
      set => Set(ref _showKartNumber, value);
    }

    public string UnassignText
    {
      get => _unassignText;
      set => Set(ref _unassignText, value);
    }

    public string TypeText
    {
      get => _typeText;
      set => Set(ref _typeText, value);
    }

    public void Initialize(int sessionId, int raceCompetitorId, bool isOwnerDriver, int transponderNumber, string kartNumber, ITimingServiceClient timingServiceClient, Action closeAction)
    {
      _sessionId = sessionId;
      _raceCompetitorId = raceCompetitorId;
      _isOwnerDriver = isOwnerDriver;
      _timingServiceClient = timingServiceClient;
      _closeAction = closeAction;
      TransponderNumber = transponderNumber;
      // A blank or whitespace kart number means transponder mode. ShowTransponderNumber and
      // ShowKartNumber are always opposite, and both texts below follow the same test.
      ShowTransponderNumber = string.IsNullOrWhiteSpace(kartNumber);
      KartNumber = kartNumber;
      ShowKartNumber = !string.IsNullOrWhiteSpace(kartNumber);
      UnassignText = string.IsNullOrWhiteSpace(kartNumber) ? "Unassign transponder" : "Unassign kart";
      TypeText = string.IsNullOrWhiteSpace(kartNumber) ? "transponder" : "kart";
    }

    public async Task UnassignTransponder()
    {
      try
      {
        var response =
          await _timingServiceClient.UnassignTransponder(_sessionId, _raceCompetitorId, TransponderNumber);
        if (response.Success)
        {
          // On an unsuccessful response the close action is not invoked, so the view stays open.
          _closeAction();
        }
      }
      catch (Exception ex)
      {
      }
    }
  }
}
