/*
 * Lists the championships flagged ShowInList as ChampionshipInfo DTOs, optionally including
 * archived ones. The kart-class ids are fetched once before the query. Each championship's mapping
 * receives whether its race class is among those ids, and a flag combining its class with the
 * timing settings. The read-only session is disposed before the base class.
 */
using System.Linq;

namespace ObriNoService.Command
{
    using System;
    using System.Collections.Generic;

    using ObriNo.Core.Data;
    using ObriNo.Core.Extensions;
    using ObriNoService.Contracts.Command;
    using ObriNoService.Contracts.Dto;
    using ObriNoService.Extensions;

    using RaceManagement.Core.Data.NHibernate;
    using RaceManagement.Core.Extensions;
    using RaceManagement.Core.Model.Championships;
    using RaceManagement.Timing.Engine.Model;

    public class GetChampionshipsImpl : CommandImplBase<GetChampionshipsArgs, GetChampionshipsArgs.Response>
    {
        private readonly IReadOnlySession _nhSession;
        private readonly ITimingSettings _timingSettings;

        public GetChampionshipsImpl(IReadOnlySession nhSession, ITimingSettings timingSettings)
        {
            _nhSession = nhSession;
            _timingSettings = timingSettings;
        }

        public override GetChampionshipsArgs.Response Execute(GetChampionshipsArgs args)
        {
            // With IncludeArchived both true and false pass the IsIn filter, so archive state is
            // ignored; otherwise only championships with Archived false remain.
            var isArchived = args.IncludeArchived ? new[] { true, false } : new[] { false };
            var kartClasses = _nhSession.GetKartClasses();
            // The second mapping flag holds only when IsOwnerDriver.IsFalse() is true for the race
            // class and the timing settings have UseTransponderMap set.
            var championships = _nhSession.QueryOver<Championship>().Where(c => c.ShowInList).WhereRestrictionOn(c => c.Archived).IsIn(isArchived).List().Select(
                c => c.ToChampionshipInfo(kartClasses.Contains(c.RaceClass.Id), c.RaceClass.IsOwnerDriver.IsFalse() && _timingSettings.UseTransponderMap)).ToArray();
            return Success(new GetChampionshipsArgs.Response { Championships = championships });
        }

        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
