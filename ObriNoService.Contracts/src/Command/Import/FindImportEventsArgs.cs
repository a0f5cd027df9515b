/*
 * A request for one promoter's import events between FromDate and ToDate, with a switch to include
 * events not yet imported. The reply returns an ImportEventInfo array plus a separate Warning
 * string alongside the base response fields.
 */
using System;
using ObriNoService.Contracts.Dto.Import;
using Newtonsoft.Json;

namespace ObriNoService.Contracts.Command.Import
{
    public class FindImportEventsArgs : CommandArgsBase<FindImportEventsArgs.Response>
    {
        public static readonly string Command = "FINDIMPEVTS";

        public int PromoterId { get; set; }

        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }

        public bool IncludeNonImportedEvents { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get { return FindImportEventsArgs.Command; }
            }

            public ImportEventInfo[] Events { get; set; }

            public string Warning { get; set; }
        }
    }
}
