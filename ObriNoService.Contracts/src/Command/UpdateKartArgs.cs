/*
 * Sends a kart's editable fields in one request: names, numbers, class, transponder, notes and two
 * state flags. The reply returns the command code.
 */
namespace ObriNoService.Contracts.Command
{
    public class UpdateKartArgs : CommandArgsBase<UpdateKartArgs.Response>
    {
        public int KartId { get; set; }
        public string NewName { get; set; }
        public string NewNumber { get; set; }
        public int RaceClassId { get; set; }
        public string ChassisNumber { get; set; }
        public string EngineNumber { get; set; }
        /// <summary>
        /// A non-nullable int, so a request always carries a transponder number, which is 0 when
        /// not set.
        /// </summary>
        public int TransponderNumber { get; set; }
        public string Notes { get; set; }
        public bool Archived { get; set; }
        public bool IsAvailable { get; set; }

        public static readonly string Command = "UPDKART";
        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get
                {
                    return UpdateKartArgs.Command;
                }
            }
            public Response()
            {

            }
        }
    }
}
