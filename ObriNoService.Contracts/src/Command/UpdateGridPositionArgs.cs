/*
 * Moves one race competitor on a session's grid relative to another, sending InsertPositionInfo
 * along with the target. The reply returns the command code.
 */
using ObriNo.Core.Enums;
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    public class UpdateGridPositionArgs : CommandArgsBase<UpdateGridPositionArgs.Response>
    {
        public int SessionId { get; set; }
        /// <summary>
        /// Two race-competitor ids: the one being moved and the one it is placed against.
        /// </summary>
        public int RaceCompetitorIdToMove { get; set; }
        public int TargetRaceCompetitorId { get; set; }
        public InsertPositionInfo InsertPosition { get; set; }

        public static readonly string Command = "UPDSESGRD";
        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get
                {
                    return UpdateGridPositionArgs.Command;
                }
            }
            public Response()
            {

            }
        }
    }
}
