/*
 * A request naming one event by EventId so that its competitors are imported again. The reply
 * carries only the base response fields.
 */
namespace ObriNoService.Contracts.Command.Import
{
    public class ReImportCompetitorsArgs : CommandArgsBase<ReImportCompetitorsArgs.Response>
    {
        public static readonly string Command = "REIMPEVTCOMPS";

        public int EventId { get; set; }
        
        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get { return ReImportCompetitorsArgs.Command; }
            }
        }
    }
}
