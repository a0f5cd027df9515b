/*
 * Resumes a session's timer after a pause. The reply carries only the echoed command code.
 */
namespace ObriNoService.Contracts.Command
{
    public class ResumeTimerArgs : CommandArgsBase<ResumeTimerArgs.Response>
    {
        public int SessionId { get; set; }
        public static readonly string Command = "RESTMR";

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
        }
    }
}
