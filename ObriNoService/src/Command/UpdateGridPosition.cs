/*
 * Exposes the grid-position update command under its contract name, run by UpdateGridPositionImpl.
 */
namespace ObriNoService.Command
{
    using ObriNoService.Contracts.Command;

    public class UpdateGridPosition : CommandBase<UpdateGridPositionArgs, UpdateGridPositionArgs.Response, UpdateGridPositionImpl>
    {
        public override string Name => UpdateGridPositionArgs.Command;
    }
}
