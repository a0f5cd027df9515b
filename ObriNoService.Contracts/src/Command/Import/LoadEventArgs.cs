/*
 * A request that loads one import event for a promoter, identified by an external event id string,
 * an event date and a track name. The reply returns an ImportEventDetailsInfo, the same type the
 * cached and file loads return.
 */
using System;
using ObriNoService.Contracts.Dto.Import;

namespace ObriNoService.Contracts.Command.Import
{
    public class LoadEventArgs : CommandArgsBase<LoadEventArgs.Response>
    {
        public static readonly string Command = "LOADIMPEVT";

        public int PromoterId { get; set; }

        public string ExternalEventId { get; set; }
        
        public DateTime EventDate { get; set; }

        public string TrackName { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get { return LoadEventArgs.Command; }
            }

            public ImportEventDetailsInfo Event { get; set; }
        }
    }
}
