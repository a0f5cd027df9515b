/*
 * Answers the service-items command with every stored maintenance service item mapped to an info
 * DTO. GetServiceItems links the command name to GetServiceItemsImpl. The implementation reads
 * through an injected read-only session and disposes that session when it is itself disposed.
 */
using System.Linq;
using NHibernate.Linq;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model.Grids;
using RaceManagement.Core.Model.Maintenance;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Command.Maintenance;
using ObriNoService.Extensions;

namespace ObriNoService.Command
{
    public class GetServiceItems : CommandBase<GetServiceItemsArgs, GetServiceItemsArgs.Response, GetServiceItemsImpl>
    {
        public override string Name => GetServiceItemsArgs.Command;
    }

    public class GetServiceItemsImpl : CommandImplBase<GetServiceItemsArgs, GetServiceItemsArgs.Response>
    {
        private readonly IReadOnlySession _nhSession;

        public GetServiceItemsImpl(IReadOnlySession nhSession)
        {
            _nhSession = nhSession;
        }

        public override GetServiceItemsArgs.Response Execute(GetServiceItemsArgs args)
        {
            // All rows are loaded by List() before mapping, so ToServiceItemInfo runs in memory,
            // deferred until ToArray below.
            var serviceItems = _nhSession.QueryOver<ServiceItem>()
                .List()
                .Select(_ => _.ToServiceItemInfo());

            return Success(new GetServiceItemsArgs.Response
            {
                ServiceItems = serviceItems.ToArray()
            });
        }


        /// <summary>
        /// The session belongs to this command, so it is disposed here before the base cleanup.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
