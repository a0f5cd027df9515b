using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Arguments for the UPDCLS command, which updates one race class. This includes its
    /// sub-classes, its number label colours, its timing precision and its default penalty scheme.
    /// The colour values are passed as strings, and their format is decided by whatever code
    /// consumes them. PenaltySchemeId is a plain int, so leaving it unset sends 0 rather than no
    /// value.
    /// </summary>
    public class UpdateRaceClassArgs : CommandArgsBase<UpdateRaceClassArgs.Response>
    {
        /// <summary>
        /// The integer ID of the UpdateRaceClass command.
        /// </summary>
        /// 
        public static readonly string Command = "UPDCLS";

        /// <summary>
        /// Id of the class to update
        /// </summary>
        /// 
        public int RaceClassId { get; set; }

        /// <summary>
        /// Abbreviated text within the software for the class
        /// </summary>
        public string Code { get; set; }

        /// <summary>
        /// Class name seen on papers and sometimes on displays
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Sub-Divisions within this class won't be default be shown if the class is sub-classed.
        /// </summary>
        public SubClassInfo[] SubClasses { get; set; }

        /// <summary>
        /// If sub-classed, lap records will be separated based on the sub-class the car is in.
        /// </summary>
        public bool AllowSubClassLapRecords { get; set; }

        /// <summary>
        /// Archived classes will be hidden in class dropdowns in
        /// Session Editor and other dropdowns. You can unarchive
        /// the class whenever you want it active again.
        /// </summary>
        public bool IsArchived { get; set; }

        /// <summary>
        /// Whether this is a championship class (i.e. title/points are given
        /// to winner of this class)
        /// </summary>
        public bool IsChampClass { get; set; }

        /// <summary>
        /// Allow for this class to have personal transponders which can be used in a different class
        /// or an unknown one.
        /// </summary>
        public bool AllowPersonalTransponders { get; set; }

        /// <summary>
        /// True/False field that marks this class to contain exclusively owner drivers.
        /// True means the competitors will then not need to have drivers attached to them.
        /// Changing this will not affect existing record entried and should just be used for new entries
        /// </summary>
        public bool IsOwnerDriver { get; set; }

        /// <summary>
        /// The timing precision used for this class, taken from TimeStamp.Precision.
        /// </summary>
        public TimeStamp.Precision Precision { get; set; }

        /// <summary>
        /// The default penalty scheme used in this class if the promoter default params has more than one scheme
        /// </summary>
        public int PenaltySchemeId { get; set; }

        /// <summary>
        /// Background colour for Race and Novice Competition num labels.
        /// </summary>
        public string NumberBgColour { get; set; }

        /// <summary>
        /// Fornground colour for Race and Novice Competition num labels.
        /// </summary>
        public string NumberFgColour { get; set; }

        /// <summary>
        /// Background colour for Novice Competition num labels.
        /// </summary>
        public string NoviceNumberBgColour { get; set; }

        /// <summary>
        /// Fornground colour for Novice Competition num labels.
        /// </summary>
        public string NoviceNumberFgColour { get; set; }

        /// <summary>
        /// Response object to acknowledge execution of an UpdateRaceClass command.
        /// </summary>
        public class Response : CommandResponseBase
        {
            /// <summary>
            /// The integer id of the UpdateRaceClass command.
            /// </summary>
            /// 
            public override string CommandId => Command;
        }
    }
}
