/*
 * Request wrapping a single ImportEventDetailsInfo object; the Response returns NewEventId, which
 * is zero unless the handler assigns it.
 */
using ObriNoService.Contracts.Dto.Import;

namespace ObriNoService.Contracts.Command
{
    public class CreateCompositeEventFromImportArgs : CommandArgsBase<CreateCompositeEventFromImportArgs.Response>
    {
        public static readonly string Command = "CRTCMPEVTFRMIMPRT";
        
        public ImportEventDetailsInfo EventInfo { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
            public int NewEventId { get; set; }
        }
    }
}
