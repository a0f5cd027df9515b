/*
 * Pauses a session's race timer through the timing engine and returns the resulting session time;
 * PauseTimer ties the command name to PauseTimerImpl.
 */
using ObriNoService.Contracts.Command;

namespace ObriNoService.Command
{
  public class PauseTimer : CommandBase<PauseTimerArgs, PauseTimerArgs.Response, PauseTimerImpl>
  {
    public override string Name
    {
      get { return PauseTimerArgs.Command; }
    }

    public PauseTimer()
    {
    }
  }

  public class PauseTimerImpl : CommandImplBase<PauseTimerArgs, PauseTimerArgs.Response>
  {
    private readonly RaceManagement.Timing.Engine.ITimingEngine _timingEngine;

    public PauseTimerImpl(RaceManagement.Timing.Engine.ITimingEngine timingEngine)
    {
      _timingEngine = timingEngine;
    }

    public override PauseTimerArgs.Response Execute(PauseTimerArgs args)
    {
      var sessionId = args.SessionId;

      // When the caller supplies a race time the timer is paused at that time; otherwise the
      // engine's overload without a time is used.
      var time = args.RaceTime != null
        ? _timingEngine.PauseRaceTimer(sessionId, args.RaceTime.Value)
        : _timingEngine.PauseRaceTimer(sessionId);
      return Success(new PauseTimerArgs.Response
      {
        SessionTime = time
      });
    }
  }
}
