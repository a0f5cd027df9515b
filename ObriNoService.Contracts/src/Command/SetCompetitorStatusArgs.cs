/*
 * Changes one race competitor's status to a given string, and pairs the request with a reply whose
 * CommandId reads the outer Command field.
 */
using ObriNoService.Contracts;

namespace ObriNoService.Contracts.Command
{
    public class SetCompetitorStatusArgs : CommandArgsBase<SetCompetitorStatusArgs.Response>
    {
        public int RaceCompetitorId { get; set; }
        /// <summary>
        /// Free text; this contract sets no list of allowed values.
        /// </summary>
        public string NewStatus { get; set; }

        public static readonly string Command = "SETCMPSTS";
        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get
                {
                    return SetCompetitorStatusArgs.Command;
                }
            }
            public Response()
            {

            }
        }
    }
}
