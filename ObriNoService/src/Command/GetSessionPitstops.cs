/*
 * Registers the GetSessionPitstopsArgs command name and binds it to GetSessionPitstopsImpl, which
 * carries out the query.
 */
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Extensions;
using NHibernate;
using NHibernate.Criterion;
using RaceManagement.Core.Model;
using RaceManagement.Timing.Engine;

namespace ObriNoService.Command {
    public class GetSessionPitstops : CommandBase<GetSessionPitstopsArgs, GetSessionPitstopsArgs.Response, GetSessionPitstopsImpl> {
        public override string Name => GetSessionPitstopsArgs.Command;
    }
}
