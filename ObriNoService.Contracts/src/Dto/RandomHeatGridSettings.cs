using ObriNo.Core.Enums;

namespace ObriNoService.Contracts.Dto
{
    /// <summary>
    /// Settings for grid generation / filtering.
    /// </summary>
    public class RandomHeatGridSettings
    {
        /// <summary>
        /// Grid generation reads these counts together; MaxOnGrid limits each heat however many
        /// competitors and heats per driver are requested.
        /// </summary>
        public int NumberOfCompetitors { get; set; }
        public int HeatsPerDriver { get; set; }
        public int MaxOnGrid { get; set; }
        public bool LateEntriesOnBackOfGrid { get; set; }
        public string SplitOrMixedSelection { get; set; }

        /// <summary>
        /// Whether the session being created and the race classes in that session
        /// should be free to be updated.
        /// </summary>
        public bool CanUpdateSessions { get; set; }

        /// <summary>
        /// An override value for the round number in the session (this is always
        /// set to either an explicit value or null in order to guarantee a fresh
        /// value is always received).
        /// </summary>
        public short? RoundNumber { get; set; }
        public string PracticeType { get; set; }
        public string PracticeDuration { get; set; }
        /// <summary>
        /// Points arrays are indexed by finishing position, so the first element is for first
        /// place.
        /// </summary>
        public int[] HeatGridPoints { get; set; }
        public int[] HeatChampPoints { get; set; }
        public short? HeatChampRound { get; set; }
        public string HeatDuration { get; set; }
        public string FinalDuration { get; set; }
        /// <summary>
        /// Plain ints rather than enums, so values arriving from older clients are not rejected
        /// when deserialized.
        /// </summary>
        public int GridType { get; set; }
        public int Tiebreak { get; set; }
        public string CreateRacesText { get; set; }
        public GridTiebreakInfo[] GridTiebreaks { get; set; }
        public string[] PracticeTypes { get; set; }
        public PointSchemeInfo[] PointSchemes { get; set; }
        public bool SplitFinals { get; set; }
        public string GroupName { get; set; }
        public bool CreateFinals { get; set; }
        
        /// <summary>
        /// The order of the underlying grouping pot.
        /// </summary>
        public int[] GroupOrder { get; set; }
        /// <summary>
        /// Directory path read by the service when grid templates are used.
        /// </summary>
        public string GridTemplatesDirectory { get; set; }
        /// <summary>
        /// One entry per final to create.
        /// </summary>
        public RandomHeatGridFinal[] FinalsSettings { get; set; }
        public RandomHeatGridMergeSettings MergeSettings { get; set; }
        /// <summary>
        /// Filled in to report a failure back to the caller instead of throwing across the service
        /// boundary.
        /// </summary>
        public string ErrorMessage { get; set; }

    }
}
