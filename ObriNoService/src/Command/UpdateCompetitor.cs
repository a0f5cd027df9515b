/*
 * Maps the update-competitor command name from the contracts to UpdateCompetitorImpl as its
 * handler type.
 */
namespace ObriNoService.Command
{
    public class UpdateCompetitor : CommandBase<Contracts.Command.UpdateCompetitorArgs, 
                                       Contracts.Command.UpdateCompetitorArgs.Response, UpdateCompetitorImpl>
    {
        public override string Name
        {
            get { return Contracts.Command.UpdateCompetitorArgs.Command; }
        }
    }
}
