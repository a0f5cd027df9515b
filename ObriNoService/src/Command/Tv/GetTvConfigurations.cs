/*
 * Registers the get-TV-configurations command, which reads every TvConfig inside a transaction,
 * maps each one to a DTO and returns them with the most recently seen first.
 */
using System.Linq;
using ObriNoService.Contracts.Command.Tv;
using NHibernate;
using RaceManagement.Core.Extensions;
using ObriNoService.Extensions;

namespace ObriNoService.Command.Tv
{
    public class GetTvConfigurations : CommandBase<GetTvConfigurationsArgs, GetTvConfigurationsArgs.Response, GetTvConfigurationsImpl>
    {
        public override string Name => GetTvConfigurationsArgs.Command;
    }

    public class GetTvConfigurationsImpl : CommandImplBase<GetTvConfigurationsArgs, GetTvConfigurationsArgs.Response>
    {
        private readonly ISession _nhSession;

        public GetTvConfigurationsImpl(ISession nhSession)
        {
            _nhSession = nhSession;
        }

        public override GetTvConfigurationsArgs.Response Execute(GetTvConfigurationsArgs args)
        {
            Contracts.Dto.Tv.TvConfigurationInfo[] configs;
            // The query runs inside a transaction that is committed only after the array is built.
            // If loading or mapping throws, the commit is skipped.
            using (var tx = _nhSession.BeginTransactionEx())
            {
                // Sorting by LastSeen happens in memory after ToList and mapping, so it orders by
                // the DTO's value, not in the database query.
                configs = _nhSession.Query<RaceManagement.Core.Model.Tv.TvConfig>()
                    .ToList()
                    .Select(c => c.ToTvConfigurationInfo())
                    .OrderByDescending(x => x.LastSeen).ToArray();
                tx.Commit();
            }
            return Success(new GetTvConfigurationsArgs.Response{Configs = configs});
        }

        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }

}
