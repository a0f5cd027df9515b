/*
 * Returns every mechanic as an info DTO, read through a read-only session. GetMechanics binds the
 * command name to GetMechanicsImpl, which does the work and disposes the session afterwards.
 */
using System.Linq;
using ObriNoService.Contracts.Command;
using ObriNoService.Extensions;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model.Maintenance;

namespace ObriNoService.Command.Maintenance
{
    public class GetMechanics : CommandBase<GetMechanicsArgs, GetMechanicsArgs.Response, GetMechanicsImpl>
    {
        public override string Name => GetMechanicsArgs.Command;
    }

    public class GetMechanicsImpl : CommandImplBase<GetMechanicsArgs, GetMechanicsArgs.Response>
    {
        private readonly IReadOnlySession _nhSession;

        public GetMechanicsImpl(
            IReadOnlySession nhSession)
        {
            _nhSession = nhSession;
        }

        public override GetMechanicsArgs.Response Execute(GetMechanicsArgs args)
        {
            // All Mechanic rows are loaded with no filter, then converted in memory. An empty
            // table yields an empty array.
            var mechanics = _nhSession.QueryOver<Mechanic>().List()
                .Select(k => k.ToMechanicInfo())
                .ToArray();

            return Success(new GetMechanicsArgs.Response
            {
                Mechanics = mechanics
            });
        }

        /// <summary>
        /// Disposes the injected session, so the instance cannot run Execute again afterwards.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
