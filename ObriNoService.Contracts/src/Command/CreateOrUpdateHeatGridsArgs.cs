/*
 * Request for one event carrying CompetitorGroupInfo groups, a RandomHeatGridSettings object and
 * HeatGridInfo session grids; arrays stay null unless set, and Response adds no fields.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    public class CreateOrUpdateHeatGridsArgs : CommandArgsBase<CreateOrUpdateHeatGridsArgs.Response>
    {
        public static readonly string Command = "CRTUPDHTGRDS";
        
        public int EventId { get; set; }
        public CompetitorGroupInfo[] Groups { get; set; }
        public RandomHeatGridSettings Settings { get; set; }
        public HeatGridInfo[] SessionGrids { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
        }
    }
}
