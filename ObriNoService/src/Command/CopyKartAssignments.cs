/*
 * Binds the copy-kart-assignments command name to its implementation class.
 */
using ObriNoService.Contracts.Command;

namespace ObriNoService.Command
{
    public class CopyKartAssignments : CommandBase<CopyKartAssignmentsArgs, CopyKartAssignmentsArgs.Response, CopyKartAssignmentsImpl>
    {
        public override string Name { get { return CopyKartAssignmentsArgs.Command; } }
    }
}
