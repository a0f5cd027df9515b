/*
 * Registers the kart-list command, pairing GetKartsArgs and its Response with GetKartsImpl under
 * the contract's command name.
 */
using ObriNoService.Contracts;
using ObriNoService.Contracts.Command;

namespace ObriNoService.Command
{
    public class GetKarts : CommandBase<GetKartsArgs, GetKartsArgs.Response, GetKartsImpl>
    {
        public override string Name => GetKartsArgs.Command;
    }
}
