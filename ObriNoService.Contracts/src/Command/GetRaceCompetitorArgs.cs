/*
 * Asks for one race competitor by id. The reply echoes that id and adds the competitor details
 * plus per-race flags and settings: lap adjustment, temporary transponder, points exclusions, team
 * driver name and qualification text.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    public class GetRaceCompetitorArgs : CommandArgsBase<GetRaceCompetitorArgs.Response>
    {
        public int RaceCompetitorId { get; set; }

        public static readonly string Command = "GETRACECOMP";

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
            public int RaceCompetitorId { get; set; }
            /// <summary>
            /// Nullable types let the reply mark an absent lap adjustment or temporary transponder
            /// as null, so it is not confused with a real zero.
            /// </summary>
            public short? LapAdjustment { get; set; }
            public int? TempTransponder { get; set; }
            public bool NoChampPoints { get; set; }
            public bool NoHeatPoints { get; set; }
            public CompetitorInfo Competitor { get; set; }
            public string TeamDriverName { get; set; }
            public string Qualification { get; set; }
        }
    }
}
