/*
 * Request for a merge result identified by MergeId within an event, with flags for amended, forced
 * and confirmed runs; the Response returns MergeResultInfo rows plus session percentage figures
 * and warnings.
 */
using ObriNo.Core.Enums;
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    public class CalculateMergeResultArgs : CommandArgsBase<CalculateMergeResultArgs.Response>
    {
        public static readonly string Command = "CALCMRGRES";

        public int MergeId { get; set; }
        public int EventId { get; set; }
        public bool Amended { get; set; }

        public bool ForceRecalculate { get; set; }

        public bool Confirm { get; set; }

        public GridOption? BestLapOption { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;

            public MergeResultInfo[] Result { get; set; }

            public bool HasQualifyingGroups { get; set; }

            /// <summary>
            /// SessionPercentageDiff is sent as a double alongside
            /// QualifyingSessionPercentageThreshold and the separate SessionPctDiffExceeded flag.
            /// </summary>
            public double SessionPercentageDiff { get; set; }
            public bool SessionPctDiffExceeded { get; set; }

            public double QualifyingSessionPercentageThreshold { get; set; }

            public string[] Warnings { get; set; }
        }
    }
}
