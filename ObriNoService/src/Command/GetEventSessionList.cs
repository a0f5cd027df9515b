/*
 * Binds the event session list command name to its argument, response and GetEventSessionListImpl
 * types, adding no logic.
 */
using ObriNoService.Contracts;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Command
{
    public class GetEventSessionList : CommandBase<GetEventSessionListArgs, GetEventSessionListArgs.Response, GetEventSessionListImpl>
    {
        public override string Name => GetEventSessionListArgs.Command;
    }
}
