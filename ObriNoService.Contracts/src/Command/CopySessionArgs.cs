/*
 * Request to copy session IdOfSessionToCopy in an event under a new name and start time, with two
 * copy flags; Response returns NewSessionId.
 */
using System;

namespace ObriNoService.Contracts.Command
{
    public class CopySessionArgs : CommandArgsBase<CopySessionArgs.Response>
    {
        public static readonly string Command = "COPYSES";

        public int EventId { get; set; }
        public int IdOfSessionToCopy { get; set; }
        public string SessionName { get; set; }
        public DateTime StartTime { get; set; }
        /// <summary>
        /// Duration is a string, so how it is parsed is up to the receiver.
        /// </summary>
        public string Duration { get; set; }
        public bool CopyCopmetitors { get; set; }
        public bool CopyKartAssignment { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
            public int NewSessionId { get; set; }
        }
    }
}
