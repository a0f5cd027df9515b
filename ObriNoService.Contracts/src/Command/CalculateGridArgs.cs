/*
 * Request and response for grid calculation over one event's sessions: the request lists
 * SessionIds with optional split, class order, grid type, tiebreak and option choices, and the
 * Response returns the computed Grid together with lookup lists and warning data.
 */
using ObriNo.Core.Enums;
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    public class CalculateGridArgs : CommandArgsBase<CalculateGridArgs.Response>
    {
        public static readonly string Command = "CALCGRIDS";

        public int EventId { get; set; }
        public int[] SessionIds { get; set; }
        /// <summary>
        /// These nullable flags and ids let a caller omit a setting entirely, where a plain bool or
        /// int would always send false or zero.
        /// </summary>
        public bool? SplitByClass { get; set; }
        public bool? SplitBySubClass { get; set; }
        public string[] GridClassOrder { get; set; }
        public int? GridTypeId { get; set; }
        public int? TiebreakId { get; set; }
        public GridOption? GridOption { get; set; }

        public SessionGridSettingsInfo[] SessionGridSettings { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;

            public string WarningMessage { get; set; }
            public bool SessionDifferenceExceeds101Percent { get; set; }
            public int NumberOfCompetitors { get; set; }
            public bool IsMutiClass { get; set; }

            /// <summary>
            /// Grid, QualifyingSessions, GridTypes and GridTiebreaks are arrays and stay null
            /// unless the handler fills them.
            /// </summary>
            public SessionGridInfo[] Grid { get; set; }
            public SessionInfo[] QualifyingSessions { get; set; }
            public GridTypeInfo[] GridTypes { get; set; }
            public GridTiebreakInfo[] GridTiebreaks { get; set; }

            public string[] GridClassOrder { get; set; }
        }
    }
}
