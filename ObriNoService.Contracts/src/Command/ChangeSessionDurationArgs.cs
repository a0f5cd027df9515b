/*
 * Request for a session's new Duration, passed as a string with no format enforced here, and a
 * DurationDirectionInfo value; Response adds no fields.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    public class ChangeSessionDurationArgs : CommandArgsBase<ChangeSessionDurationArgs.Response>
    {
        public static readonly string Command = "CHSSESDUR";

        public int SessionId { get; set; }
        public string Duration { get; set; }
        public DurationDirectionInfo Direction { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
        }
    }
}
