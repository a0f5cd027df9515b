/*
 * Binds the contract's delete-competitor command name to DeleteCompetitorImpl through
 * CommandBase's type parameters.
 */
using ObriNoService.Contracts.Command;

namespace ObriNoService.Command
{
    public class DeleteCompetitor:
        CommandBase<DeleteCompetitorArgs, DeleteCompetitorArgs.Response, DeleteCompetitorImpl>
    {
        public override string Name => DeleteCompetitorArgs.Command;
    }
}
