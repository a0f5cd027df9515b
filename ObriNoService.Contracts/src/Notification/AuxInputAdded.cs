/*
 * Message pairing a session id with an AuxInputInfo, tagged by a constant Key string.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Notification
{
    public class AuxInputAdded
    {
        public const string Key = "N_AUXINPADD";

        public int SessionId { get; set; }
        public AuxInputInfo AuxInput { get; set; }
    }
}
