using ObriNo.Core.Model;

namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Adds a manual passing to a session. Without a timestamp the passing is taken at the current
    /// time, which only the live session accepts.
    /// </summary>
    public class AddManualPassingArgs : CommandArgsBase<AddManualPassingArgs.Response>
    {
        public int SessionId { get; set; }
        public int? RaceCompetitorId { get; set; }
        public RawTimeStamp? TimeStamp { get; set; }

        public static readonly string Command = "ADDMANPSG";
        public class Response : CommandResponseBase
        {
            public override string CommandId => AddManualPassingArgs.Command;
            public long NewPassingId { get; set; }
        }
    }
}
