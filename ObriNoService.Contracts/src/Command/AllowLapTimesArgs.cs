/*
 * Sends a session id plus lap passing ids to the allow-lap-times command. The reply carries no
 * fields of its own.
 */
namespace ObriNoService.Contracts.Command
{
    public class AllowLapTimesArgs : CommandArgsBase<AllowLapTimesArgs.Response>
    {
        public static readonly string Command = "ALWLT";

        public class Response : CommandResponseBase
        {
            public override string CommandId => AllowLapTimesArgs.Command;
        }

        public int SessionId { get; set; }
        /// <summary>
        /// These ids are long, unlike the int ids elsewhere in these commands.
        /// </summary>
        public long[] LapPassingIds { get; set; }
    }
}
