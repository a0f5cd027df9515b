/*
 * Sends one numeric adjustment for an event competitor within an event. The reply carries no
 * fields of its own.
 */
namespace ObriNoService.Contracts.Command
{
    public class ApplyLeaderboardAdjustmentArgs : CommandArgsBase<ApplyLeaderboardAdjustmentArgs.Response>
    {
        public static readonly string Command = "ADJLDBD";

        public class Response : CommandResponseBase
        {
            public override string CommandId => ApplyLeaderboardAdjustmentArgs.Command;
        }

        public int EventId { get; set; }
        public int EventCompetitorId { get; set; }
        /// <summary>
        /// This is a double, so fractional adjustments can be sent.
        /// </summary>
        public double Adjustment { get; set; }
    }
}
