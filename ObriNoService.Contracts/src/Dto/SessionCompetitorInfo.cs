/*
 * Carries one competitor's entry in a session: race, event and competitor ids, number and name,
 * grid and qualification data, karts, transponders, class, group and display colours. It has no
 * logic, so keeping these values consistent is up to whatever fills it.
 */
namespace ObriNoService.Contracts.Dto
{
    public class SessionCompetitorInfo
    {
        public int RaceCompetitorId { get; set; }
        public int EventCompetitorId { get; set; }
        public int CompetitorId { get; set; }
        public string ExternalId { get; set; }
        public string Number { get; set; }
        public string Name { get; set; }
        public int GridPosition { get; set; }
        public int ClassGridPosition { get; set; }
        public string GridAlignment { get; set; }
        public string Qualification { get; set; }
        public string[] QualificationBreakdown { get; set; }
        public KartSummaryInfo[] AssignedKarts { get; set; }
        public short LapAdjustment { get; set; }
        public bool MissingTx { get; set; }
        /// <summary>
        /// TempTransponder and LongTransponderNumber may be null, but TransponderNumber is a plain
        /// int, so an absent value there cannot be shown as null.
        /// </summary>
        public int? TempTransponder { get; set; }
        public int TransponderNumber { get; set; }
        public int? LongTransponderNumber { get; set; }
        public string ClassCode { get; set; }
        public int RaceClassId { get; set; }
        public int GroupId { get; set; }
        public bool IsNovice { get; set; }
        public bool IsMember { get; set; }
        public string SubClass { get; set; }
        public TyreTypeInfo TyreType { get; set; }
        public string KartNumber { get; set; }
        public bool KartUnassigned { get; set; }
        public bool IsKart { get; set; }
        public string NumberBgColour { get; set; }
        public string NumberFgColour { get; set; }
        public string TeamDriver { get; set; }
        public string GroupCode { get; set; }
        /// <summary>
        /// Transponders beyond TransponderNumber are held in this array, which may be null or
        /// empty.
        /// </summary>
        public AdditionalTransponderInfo[] AdditionalTransponders { get; set; }
    }
}
