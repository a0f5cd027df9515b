/*
 * Defines the create-empty-event command, binding its contract name, argument and response types
 * to its implementation class.
 */
namespace ObriNoService.Command.Templates
{
    using ObriNoService.Contracts.Command;

    public class CreateEmptyEvent : CommandBase<CreateEmptyEventArgs, CreateEmptyEventArgs.Response, CreateEmptyEventImpl>
    {
        public override string Name => CreateEmptyEventArgs.Command;

        public CreateEmptyEvent()
        {
        }
    }
}
