/*
 * Transfer shapes for grid generation. SessionGridInfo and HeatGridInfo describe a session's grid
 * setup along with its qualifier rows. They use the detailed QualificationInfo and the slimmer
 * HeatQualificationInfo respectively. Heat grids carry no tiebreak, grid option or class-split
 * settings. None of these types has behaviour; other code fills and reads them.
 */
using ObriNo.Core.Enums;

namespace ObriNoService.Contracts.Dto
{
    public class SessionGridInfo
    {
        public int SessionId { get; set; }
        public string SessionName { get; set; }
        public string TrackName { get; set; }
        public int MaxInRace { get; set; }
        public int NumberOfQualifiers { get; set; }
        public int SessionTypeId { get; set; }
        /// <summary>
        /// Points scheme ids are plain arrays with no default and stay null unless assigned.
        /// </summary>
        public int[] HeatPointsSchemeIds { get; set; }
        public int[] ChampPointsSchemeIds { get; set; }
        public int GridTypeId { get; set; }
        public int GridTiebreakId { get; set; }
        public GridOption GridOption { get; set; }
        public string Duration { get; set; }
        /// <summary>
        /// The class and subclass split flags are independent booleans; nothing here stops both
        /// being true.
        /// </summary>
        public bool SplitByClass { get; set; }
        public bool SplitBySubClass { get; set; }
        /// <summary>
        /// Qualifications is not initialised, so readers must expect null until it is set.
        /// </summary>
        public QualificationInfo[] Qualifications { get; set; }
    }

    public class HeatGridInfo
    {
        public int SessionId { get; set; }
        public string SessionName { get; set; }
        public string TrackName { get; set; }
        public int SessionTypeId { get; set; }
        public int[] HeatPointsSchemeIds { get; set; }
        public int[] ChampPointsSchemeIds { get; set; }
        public int GridTypeId { get; set; }
        public string Duration { get; set; }
        public int MaxInRace { get; set; }
        public int NumberOfQualifiers { get; set; }
        /// <summary>
        /// Heat qualifier rows hold only ids and a position, with no names or flags.
        /// </summary>
        public HeatQualificationInfo[] Qualifications { get; set; }
    }

    public class HeatQualificationInfo
    {
        public int RaceCompetitorId { get; set; }
        public int EventCompetitorId { get; set; }
        public int Position { get; set; }
    }

    public class QualificationInfo
    {
        public int RaceCompetitorId { get; set; }
        public int EventCompetitorId { get; set; }
        public int Position { get; set; }
        public string CompetitorNumber { get; set; }
        public string CompetitorName { get; set; }
        public string CompetitorClassCode { get; set; }
        public string CompetitorSubClassCode { get; set; }
        /// <summary>
        /// The late-entry, novice, missing-registration-order and removed flags are independent of
        /// Position and of each other.
        /// </summary>
        public bool IsLateEntry { get; set; }
        public bool IsNovice { get; set; }
        public bool MissingRegistrationOrder { get; set; }
        public bool Removed { get; set; }
        public string Qualification { get; set; }
        public string[] Breakdown { get; set; }
        public int SessionIndex { get; set; }
        public double Percentage { get; set; }
    }
}
