/*
 * Registers the get-event-template command by pairing the GetEventTemplateArgs command name with
 * GetEventTemplateImpl as its handler type.
 */
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Command.Templates;
using NHibernate;

namespace ObriNoService.Command.Templates
{
    public class GetEventTemplate : CommandBase<GetEventTemplateArgs, GetEventTemplateArgs.Response, GetEventTemplateImpl>
    {
        public override string Name => GetEventTemplateArgs.Command;
    }
}
