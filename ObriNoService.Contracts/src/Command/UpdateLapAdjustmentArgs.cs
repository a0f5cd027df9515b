/*
 * Sets a lap adjustment for one race competitor as a short; the reply returns the command code.
 */
namespace ObriNoService.Contracts.Command
{
    public class UpdateLapAdjustmentArgs : CommandArgsBase<UpdateLapAdjustmentArgs.Response>
    {
        public int RaceCompetitorId { get; set; }

        /// <summary>
        /// A signed short, so it holds values from -32768 to 32767.
        /// </summary>
        public short LapAdjustment { get; set; }

        public static readonly string Command = "UPDLAPADJ";
        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get
                {
                    return UpdateLapAdjustmentArgs.Command;
                }
            }
            public Response()
            {

            }
        }
    }
}
