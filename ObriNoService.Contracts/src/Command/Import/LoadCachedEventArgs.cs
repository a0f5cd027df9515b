/*
 * A request that loads an import event by PromoterId and a Guid ImportId, rather than by external
 * id, date and track as LoadEventArgs does. The reply returns an ImportEventDetailsInfo.
 */
using System;
using ObriNoService.Contracts.Dto.Import;

namespace ObriNoService.Contracts.Command.Import
{
    public class LoadCachedEventArgs : CommandArgsBase<LoadCachedEventArgs.Response>
    {
        public static readonly string Command = "LOADCSHDIMPEVT";

        public int PromoterId { get; set; }
        
        public Guid ImportId { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get { return LoadCachedEventArgs.Command; }
            }

            public ImportEventDetailsInfo Event { get; set; }
        }
    }
}
