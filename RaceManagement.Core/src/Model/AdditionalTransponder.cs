namespace RaceManagement.Core.Model
{
    /// <summary>
    /// An extra transponder carried by an event competitor; stored in a single column of the
    /// EventCompetitor row by ListToColumnUserType.
    /// </summary>
    public class AdditionalTransponder
    {
        public int Transponder { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// The transponder as a lookup id, or null when none is set.
        /// </summary>
        public int? TransponderId => Transponder > 0 ? Transponder : (int?)null;
    }
}
