/*
 * Registers the session competitors command, pairing GetSessionCompetitorsArgs and its Response
 * with GetSessionCompetitorsImpl under the contract's command name.
 */
using ObriNo.Core.Extensions;
using ObriNoService.Contracts;
using ObriNoService.Contracts.Command;

namespace ObriNoService.Command
{
    public class GetSessionCompetitors : CommandBase<GetSessionCompetitorsArgs, GetSessionCompetitorsArgs.Response, GetSessionCompetitorsImpl>
    {
        public override string Name => GetSessionCompetitorsArgs.Command;
    }
}
