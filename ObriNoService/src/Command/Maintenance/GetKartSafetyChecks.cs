/*
 * Lists the safety-check state of karts. Execute reads every non-archived kart and, separately,
 * the latest check time for each kart from the check logs. It then joins the two in memory by kart
 * id into KartSafetyCheckInfo entries that flag which karts need a check today.
 * GetKartSafetyChecks only binds the command name to the argument, response and implementation
 * types, and the arguments are not read. The read-only session is disposed along with the
 * implementation.
 */
using System.Linq;
using ObriNoService.Contracts.Command.Maintenance;
using ObriNoService.Contracts.Dto.Maintenance;
using ObriNoService.Contracts.Notification;
using ObriNoService.Queries;
using Castle.Core;
using Castle.Core.Logging;
using Castle.MicroKernel;
using Castle.Windsor;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Maintenance;
using NHibernate;
using NHibernate.Linq;
using NHibernate.Type;
using RaceManagement.Timing.Engine;
using System;
using NHibernate.Transform;
using ObriNo.Core.Model;

namespace ObriNoService.Command.Maintenance
{
    public class GetKartSafetyChecks : CommandBase<GetKartSafetyChecksArgs, GetKartSafetyChecksArgs.Response, GetKartSafetyChecksImpl>
    {
        public override string Name => GetKartSafetyChecksArgs.Command;
    }

    /// <summary>
    /// Reports each non-archived kart with its latest safety check, using the read-only session.
    /// </summary>
    public class GetKartSafetyChecksImpl : CommandImplBase<GetKartSafetyChecksArgs, GetKartSafetyChecksArgs.Response>
    {
        private readonly IReadOnlySession _nhSession;

        public GetKartSafetyChecksImpl(IReadOnlySession nhSession)
        {
            _nhSession = nhSession;
        }

        public override GetKartSafetyChecksArgs.Response Execute(GetKartSafetyChecksArgs args)
        {
            // This is local midnight of the current day, so any check logged earlier than it marks
            // the kart as needing a check, even one made a minute before midnight yesterday.
            var today = DateTime.Today;

            // The kart query is deferred as a future. The grouped safety-check query below runs
            // straight away, and karts are fetched when first enumerated.
            var kartsFuture = _nhSession.Query<Kart>().Where(k => !k.Archived).ToFuture();
            // Covers every kart, archived ones included; karts with no check log have no entry.
            var lastChecks = _nhSession.Query<KartSafetyCheckLog>().GroupBy(l => l.Kart.Id).Select(l => new { KartId = l.Key, LastCheck = l.Max(c => c.CheckTime) }).ToDictionary(x => x.KartId, x => x.LastCheck);
            // ToArray enumerates the kart future here, so every entry is built before the response
            // is returned and before the session is disposed.
            var items = kartsFuture.Select(k =>
            {
                // A kart missing from the dictionary gets null, which counts as needing a check. A
                // kart checked at any time today has a last check at or after today and is not
                // flagged.
                DateTime? lastCheck = lastChecks.TryGetValue(k.Id, out var lc) ? lc : (DateTime?)null;
                return new KartSafetyCheckInfo
                {
                    KartId = k.Id,
                    IsAvailable = k.IsAvailable,
                    RaceClassId = k.Class.Id,
                    Number = k.Number,
                    KartName = k.Name,
                    LastSafetyCheck = lastCheck,
                    NumberBgColour = k.Class.NumberBgColour,
                    NumberFgColour = k.Class.NumberFgColour,
                    SafetyCheckRequired = !lastCheck.HasValue || (lastCheck.Value < today)
                };
            })
                .ToArray();

            return Success(new GetKartSafetyChecksArgs.Response
            {
                SafetyChecks = items
            });
        }

        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
