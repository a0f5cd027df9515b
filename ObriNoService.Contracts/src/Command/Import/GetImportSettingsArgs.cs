/*
 * A parameterless request whose reply returns one ImportSettingsInfo object. The reply's CommandId
 * reads this class's static Command field, so both share one identifier.
 */
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Dto.Import;

namespace ObriNoService.Contracts.Command.Import
{
    public class GetImportSettingsArgs : CommandArgsBase<GetImportSettingsArgs.Response>
    {
        public static readonly string Command = "GETIMPSETNGS";

        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get { return GetImportSettingsArgs.Command; }
            }
            
            public ImportSettingsInfo Settings { get; set; }
        }
    }
}
