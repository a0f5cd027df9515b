/*
 * Registers the championship-competitors command under the name defined on
 * GetChampionshipCompetitorsArgs, with GetChampionshipCompetitorsImpl as the type that carries out
 * its work.
 */
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Extensions;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Championships;

namespace ObriNoService.Command
{
    public class GetChampionshipCompetitors : CommandBase<GetChampionshipCompetitorsArgs, GetChampionshipCompetitorsArgs.Response, GetChampionshipCompetitorsImpl>
    {
        public override string Name
        {
            get { return GetChampionshipCompetitorsArgs.Command; }
        }
    }
}
