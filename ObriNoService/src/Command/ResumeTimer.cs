/*
 * Resumes the race timer of one session through the timing engine and answers with an empty
 * success response.
 */
namespace ObriNoService.Command
{
    using ObriNoService.Contracts.Command;
    using RaceManagement.Timing.Engine;

    public class ResumeTimer : CommandBase<ResumeTimerArgs, ResumeTimerArgs.Response, ResumeTimerImpl>
    {
        public override string Name => ResumeTimerArgs.Command;
    }

    public class ResumeTimerImpl : CommandImplBase<ResumeTimerArgs, ResumeTimerArgs.Response>
    {
        private readonly ITimingEngine _timingEngine;


        public ResumeTimerImpl(ITimingEngine timingEngine)
        {
            _timingEngine = timingEngine;
        }


        public override ResumeTimerArgs.Response Execute(ResumeTimerArgs args)
        {
            int sessionId = args.SessionId;

            // No check is made on the session id here; whether it exists is left to
            // ResumeRaceTimer.
            _timingEngine.ResumeRaceTimer(sessionId);

            return Success(new ResumeTimerArgs.Response
            {
            });
        }
    }
}
