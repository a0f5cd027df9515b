using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Creates a penalty scheme; the reply carries the stored scheme and its new id.
    /// </summary>
    public class AddPenaltySchemeArgs : CommandArgsBase<AddPenaltySchemeArgs.Response>
    {
        public static readonly string Command = "ADDPENSCHMS";

        public PenaltySchemeInfo PenaltyScheme { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;

            public int NewPenaltySchemeId { get; set; }
            public PenaltySchemeInfo NewPenaltyScheme { get; set; }
        }
    }
}
