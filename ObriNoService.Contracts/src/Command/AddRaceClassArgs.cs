/*
 * Holds the fields for the race class command, whose reply returns only the new RaceClassId. As in
 * the other commands, Response.CommandId reads the outer Command field, so the reply reports the
 * request's code.
 */
using ObriNo.Core.Model;

namespace ObriNoService.Contracts.Command
{
    public class AddRaceClassArgs : CommandArgsBase<AddRaceClassArgs.Response>
    {
        public static readonly string Command = "ADDCLS";

        public class Response : CommandResponseBase
        {
            public override string CommandId => AddRaceClassArgs.Command;
            public int RaceClassId { get; set; }
        }

        public string Code { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// This stays null unless it is set; each entry is a Dto.SubClassInfo.
        /// </summary>
        public Dto.SubClassInfo[] SubClasses { get; set; }
        public bool AllowSubClassLapRecords { get; set; }
        public bool IsArchived { get; set; }
        public bool IsChampClass { get; set; }
        public bool AllowPersonalTransponders { get; set; }
        public bool IsOwnerDriver { get; set; }
        /// <summary>
        /// Uses the Precision type nested in ObriNo.Core.Model.TimeStamp.
        /// </summary>
        public TimeStamp.Precision Precision { get; set; }
        /// <summary>
        /// This is a plain int, so leaving it unset sends 0.
        /// </summary>
        public int PenaltySchemeId { get; set; }
        public string NumberBgColour { get; set; }
        public string NumberFgColour { get; set; }
        public string NoviceNumberBgColour { get; set; }
        public string NoviceNumberFgColour { get; set; }
    }
}
