/*
 * A request carrying one ImportDefaultInfo to store, the same type GetImportDefaultsArgs returns.
 * The reply holds only the base fields and the command identifier.
 */
using ObriNoService.Contracts.Dto.Import;

namespace ObriNoService.Contracts.Command.Import
{
    public class SaveImportDefaultsArgs : CommandArgsBase<SaveImportDefaultsArgs.Response>
    {
        public static readonly string Command = "SAVIMPDFTS";

        public ImportDefaultInfo Defaults { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get { return SaveImportDefaultsArgs.Command; }
            }
        }
    }
}
