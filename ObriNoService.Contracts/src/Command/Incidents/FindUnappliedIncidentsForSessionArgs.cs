/*
 * The session-scoped form of FindUnappliedIncidentsArgs: it takes a SessionId instead of an
 * EventId and returns the same UnappliedIncidentDto array under its own command identifier.
 */
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Dto.Incidents;

namespace ObriNoService.Contracts.Command.Incidents
{
    public class FindUnappliedIncidentsForSessionArgs : CommandArgsBase<FindUnappliedIncidentsForSessionArgs.Response>
    {
        public static readonly string Command = "FINDUNAPLDINCDNTSFORSES";

        public int SessionId { get; set; }
        
        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get { return FindUnappliedIncidentsForSessionArgs.Command; }
            }           
            
            public UnappliedIncidentDto[] UnappliedIncidents { get; set; }
        }
    }
}
