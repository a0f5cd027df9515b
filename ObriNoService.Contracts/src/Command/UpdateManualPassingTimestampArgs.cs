/*
 * Changes the timestamp of one manual lap passing for a race competitor in a session, using a
 * RawTimeStamp from the core model. The reply returns the command code.
 */
using ObriNo.Core.Model;
using ObriNoService.Contracts;

namespace ObriNoService.Contracts.Command
{
    public class UpdateManualPassingTimestampArgs : CommandArgsBase<UpdateManualPassingTimestampArgs.Response>
    {
        public int SessionId { get; set; }
        public int RaceCompetitorId { get; set; }
        /// <summary>
        /// A long id, matching the PassingId fields of the first-lap and split-lap commands.
        /// </summary>
        public long LapPassingId { get; set; }
        public RawTimeStamp TimeStamp { get; set; }

        public static readonly string Command = "UPDMANTSMP";
        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get
                {
                    return UpdateManualPassingTimestampArgs.Command;
                }
            }
            public Response()
            {

            }
        }
    }
}
