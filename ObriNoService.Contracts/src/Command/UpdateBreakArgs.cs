/*
 * Updates a break in an event: its name and its start and end times. The reply returns the command
 * code.
 */
using System;

namespace ObriNoService.Contracts.Command
{
    public class UpdateBreakArgs : CommandArgsBase<UpdateBreakArgs.Response>
    {
        public int EventId { get; set; }
        public int BreakId { get; set; }
        public string Name { get; set; }
        public DateTime StartTime { get; set; }
        /// <summary>
        /// Both times are plain DateTime values; nothing here checks that EndTime falls after
        /// StartTime.
        /// </summary>
        public DateTime EndTime { get; set; }

        public static readonly string Command = "UPDBRK";
        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get
                {
                    return UpdateBreakArgs.Command;
                }
            }
            public Response()
            {

            }
        }
    }
}
