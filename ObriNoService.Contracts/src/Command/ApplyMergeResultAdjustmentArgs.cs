/*
 * Sends an adjustment to one merge result for an event competitor, with optional points, optional
 * championship points and a comment. The reply carries no fields of its own.
 */
namespace ObriNoService.Contracts.Command
{
    public class ApplyMergeResultAdjustmentArgs : CommandArgsBase<ApplyMergeResultAdjustmentArgs.Response>
    {
        public static readonly string Command = "APLYMGADJ";

        public class Response : CommandResponseBase
        {
            public override string CommandId => ApplyMergeResultAdjustmentArgs.Command;
        }

        public int EventId { get; set; }
        public int MergeId { get; set; }
        public int MergeResultId { get; set; }
        public int EventCompetitorId { get; set; }
        /// <summary>
        /// Both point values are nullable, so either can be left unset, which differs from setting
        /// it to 0.
        /// </summary>
        public double? AdjustedPoints { get; set; }
        public double? AdjustedChampPoints { get; set; }
        public string Comment { get; set; }
    }
}
