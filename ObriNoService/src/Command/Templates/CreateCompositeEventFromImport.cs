/*
 * Registers the import variant of composite event creation as a command, pairing its argument and
 * response types with CreateCompositeEventFromImportImpl.
 */
using ObriNoService.Contracts.Command;

namespace ObriNoService.Command.Templates
{
    public class CreateCompositeEventFromImport
        : CommandBase<CreateCompositeEventFromImportArgs,
                CreateCompositeEventFromImportArgs.Response,
                CreateCompositeEventFromImportImpl>
    {
        public override string Name => CreateCompositeEventFromImportArgs.Command;
    }
}
