/*
 * A request naming a template by TemplateId, whose reply returns one ArriveAndDriveSettings
 * object. The reply's CommandId reads this class's static Command field.
 */
using ObriNoService.Contracts.Dto.Import;

namespace ObriNoService.Contracts.Command.Import
{
    public class GetArriveAndDriveSettingsArgs : CommandArgsBase<GetArriveAndDriveSettingsArgs.Response>
    {
        public static readonly string Command = "GETAADSETNGS";

        public int TemplateId { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get { return GetArriveAndDriveSettingsArgs.Command; }
            }

            public ArriveAndDriveSettings Settings { get; set; }
        }
    }
}
