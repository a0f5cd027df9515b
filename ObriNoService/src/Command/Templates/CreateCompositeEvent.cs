/*
 * Binds the composite-event creation arguments, response and implementation types to the command
 * base, with its name taken from the argument type.
 */
using ObriNoService.Contracts.Command;

namespace ObriNoService.Command.Templates
{
    public class CreateCompositeEvent : CommandBase<CreateCompositeEventArgs, CreateCompositeEventArgs.Response, CreateCompositeEventImpl>
    {        
        public override string Name => CreateCompositeEventArgs.Command;
    }
}
