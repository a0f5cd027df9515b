/*
 * Returns the most recent circuit safety check plus up to 49 earlier ones, newest first. The
 * database query orders by WhenChecked descending and caps the result at 50 rows before each row
 * is converted to an info record.
 */
using System.Linq;
using ObriNoService.Contracts.Command;
using ObriNoService.Extensions;
using RaceManagement.Core.Model.Maintenance;

namespace ObriNoService.Command
{
    public class GetLatestCircuitSafetyCheck : CommandBase<GetLatestCircuitSafetyCheckArgs, GetLatestCircuitSafetyCheckArgs.Response, GetLatestCircuitSafetyCheckImpl>
    {
        public override string Name => GetLatestCircuitSafetyCheckArgs.Command;
    }

    public class GetLatestCircuitSafetyCheckImpl
        : CommandImplBase<GetLatestCircuitSafetyCheckArgs, GetLatestCircuitSafetyCheckArgs.Response>
    {
        private readonly RaceManagement.Core.Data.NHibernate.IReadOnlySession _nhSession;

        public GetLatestCircuitSafetyCheckImpl(RaceManagement.Core.Data.NHibernate.IReadOnlySession nhSession)
        {
            _nhSession = nhSession;
        }

        public override GetLatestCircuitSafetyCheckArgs.Response Execute(GetLatestCircuitSafetyCheckArgs args)
        {
            var circuitSafetyChecks = _nhSession.QueryOver<CircuitSafetyCheck>()
                .OrderBy(x => x.WhenChecked).Desc
                .Take(50)
                .List().
                Select(c => c.ToCircuitSafetyCheckInfo())
                .ToList();

            // With no checks stored, LatestCheck is null and PreviousChecks is empty. Otherwise
            // the first row is the latest, and Skip(1) keeps the remaining rows in the same
            // descending order.
            return Success(new GetLatestCircuitSafetyCheckArgs.Response()
            {
                LatestCheck = circuitSafetyChecks.FirstOrDefault(),
                PreviousChecks = circuitSafetyChecks.Skip(1).ToArray(),
            });
        }       
        
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
