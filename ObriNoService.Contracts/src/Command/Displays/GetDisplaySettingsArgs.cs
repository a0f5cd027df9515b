/*
 * A parameterless request whose reply returns one DisplaySettingInfo object. The explicit empty
 * public constructor does no work beyond what the default constructor would, and the reply's
 * CommandId reads the shared Command field.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command.Displays
{
    public class GetDisplaySettingsArgs : CommandArgsBase<GetDisplaySettingsArgs.Response>
    {
        public static readonly string Command = "GETDISPSTNG";       

        public GetDisplaySettingsArgs()
        {
            
        }

        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get { return GetDisplaySettingsArgs.Command; }
            }

            public DisplaySettingInfo DisplaySettings { get; set; }
        }
    }
}
