/*
 * Carries the fields of a new kart. All of them except the strings are plain value types, so each
 * value is always sent and none can be left out as null.
 */
namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Creates a kart; the reply carries the new kart id.
    /// </summary>
    public class AddKartArgs : CommandArgsBase<AddKartArgs.Response>
    {
        public string NewName { get; set; }
        public string NewNumber { get; set; }
        public int RaceClassId { get; set; }
        public string ChassisNumber { get; set; }
        public string EngineNumber { get; set; }
        /// <summary>
        /// TransponderNumber is a plain int, so every new kart is sent with a transponder number.
        /// </summary>
        public int TransponderNumber { get; set; }
        public bool IsAvailable { get; set; }

        public static readonly string Command = "ADDKART";
        public class Response : CommandResponseBase
        {
            public override string CommandId => AddKartArgs.Command;
            public int KartId { get; set; }
        }
    }
}
