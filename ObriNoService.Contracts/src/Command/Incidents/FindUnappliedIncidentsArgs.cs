/*
 * A request naming one event by EventId, whose reply lists unapplied incidents as
 * UnappliedIncidentDto records. FindUnappliedIncidentsForSessionArgs returns the same array type
 * for a single session.
 */
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Dto.Incidents;

namespace ObriNoService.Contracts.Command.Incidents
{
    public class FindUnappliedIncidentsArgs : CommandArgsBase<FindUnappliedIncidentsArgs.Response>
    {
        public static readonly string Command = "FINDUNAPLDINCDNTS";

        public int EventId { get; set; }
        
        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get { return FindUnappliedIncidentsArgs.Command; }
            }           
            
            public UnappliedIncidentDto[] UnappliedIncidents { get; set; }
        }
    }
}
