/*
 * Flat carrier for a race class's settings: its id, code and name, sub-classes, lap-record and
 * timing-precision options, status flags, a penalty scheme id and number colours. It holds no
 * logic, and whatever fills or displays it is responsible for its values.
 */
using ObriNo.Core.Model;

namespace ObriNoService.Contracts.Dto
{
    public class RaceClassInfo
    {
        public int RaceClassId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public SubClassInfo[] SubClasses { get; set; }
        public bool AllowSubClassLapRecords { get; set; }
        /// <summary>
        /// Uses the Precision type nested in TimeStamp, which is why the ObriNo.Core.Model
        /// namespace is imported.
        /// </summary>
        public TimeStamp.Precision Precision { get; set; }
        public bool IsArchived { get; set; }
        public bool IsChampClass { get; set; }
        public bool AllowPersonalTransponders { get; set; }
        public bool IsMsaClass { get; set; }
        public bool IsOwnerDriver { get; set; }
        public int PenaltySchemeId { get; set; }
        public bool IsKartClass { get; set; }
        public string NumberBgColour { get; set; }
        public string NumberFgColour { get; set; }
        public string NoviceNumberBgColour { get; set; }
        public string NoviceNumberFgColour { get; set; }
        /// <summary>
        /// The Derrived colour pairs are separate properties from the plain and novice pairs, and
        /// nothing here links them.
        /// </summary>
        public string DerrivedNumberBgColour { get; set; }
        public string DerrivedNumberFgColour { get; set; }
        public string DerrivedNoviceNumberBgColour { get; set; }
        public string DerrivedNoviceNumberFgColour { get; set; }
        public bool UseTransponderMap { get; set; }
    }
}
