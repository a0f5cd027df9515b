using System;

namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Adds a named break to an event; the reply carries the new break id.
    /// </summary>
    public class AddBreakArgs : CommandArgsBase<AddBreakArgs.Response>
    {
        public static readonly string Command = "ADDBRK";

        public int EventId { get; set; }
        public string Name { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
            public int BreakId { get; set; }
        }
    }
}
