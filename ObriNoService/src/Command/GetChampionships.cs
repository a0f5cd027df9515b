/*
 * Registers the championships list command and binds it to GetChampionshipsImpl.
 */
using ObriNoService.Contracts.Command;

namespace ObriNoService.Command
{
    public class GetChampionships : CommandBase<GetChampionshipsArgs, GetChampionshipsArgs.Response, GetChampionshipsImpl>
    {
        public override string Name { get { return GetChampionshipsArgs.Command; } }
    }
}
