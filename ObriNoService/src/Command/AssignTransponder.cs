/*
 * Ties the transponder-assignment command name to its argument and response types and to
 * AssignTransponderImpl.
 */
using ObriNoService.Command;
using ObriNoService.Contracts.Command;

namespace ObriNoService.Command
{
    public class AssignTransponder : CommandBase<AssignTransponderArgs, AssignTransponderArgs.Response, AssignTransponderImpl>
    {
        public override string Name => AssignTransponderArgs.Command;
    }
}
