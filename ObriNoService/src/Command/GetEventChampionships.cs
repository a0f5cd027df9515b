/*
 * Returns the championships of one event, each turned into an info record along with that event's
 * groups for the championship's race class, a kart-class flag and a transponder-map flag.
 * GetEventChampionships binds the command name to its argument, response and implementation types,
 * and GetEventChampionshipsImpl runs the query through a read-only session that it disposes
 * together with itself.
 */
using System.Linq;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Extensions;
using ObriNo.Core.Extensions;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Championships;
using RaceManagement.Timing.Engine.Model;

namespace ObriNoService.Command
{
    public class GetEventChampionships : CommandBase<GetEventChampionshipsArgs, GetEventChampionshipsArgs.Response, GetEventChampionshipsImpl>
    {
        public override string Name
        {
            get { return GetEventChampionshipsArgs.Command; }
        }
    }

    public class GetEventChampionshipsImpl : CommandImplBase<GetEventChampionshipsArgs, GetEventChampionshipsArgs.Response>
    {
        private readonly IReadOnlySession _nhSession;
        private readonly ITimingSettings _timingSettings;

        public GetEventChampionshipsImpl(IReadOnlySession nhSession, ITimingSettings timingSettings)
        {
            _nhSession = nhSession;
            _timingSettings = timingSettings;
        }

        public override GetEventChampionshipsArgs.Response Execute(GetEventChampionshipsArgs args)
        {
            // These null locals only serve as join aliases inside the QueryOver expressions and
            // are never read as values.
            Championship cha = null;
            RaceClass rc = null;

            // Inner joins on championships and race classes mean an event with no championships
            // matches no row and comes back null.
            var evt = _nhSession
                .QueryOver<Event>()
                .JoinAlias(e => e.Championships, () => cha)
                .JoinAlias(() => cha.RaceClass, () => rc)
                .Where(e => e.Id == args.EventId)
                .SingleOrDefault();

            // Kart class ids are loaded once and reused for every championship in the projection.
            var kartClasses = _nhSession.GetKartClasses();

            // A null event gives an empty array, so the lambda never touches a null evt. The
            // transponder flag is set only when IsFalse holds for IsOwnerDriver and
            // UseTransponderMap is on; an owner-driver class always gets false.
            return Success(new GetEventChampionshipsArgs.Response
            {
                Championships = (evt == null ? Enumerable.Empty<Championship>() : evt.Championships).Select(
                    c => c.ToEventChampionshipInfo(
                        evt.Groups.Where(g => g.RaceClass.Id == c.RaceClass.Id),
                        evt,
                        kartClasses.Contains(c.RaceClass.Id),
                        c.RaceClass.IsOwnerDriver.IsFalse() && _timingSettings.UseTransponderMap))
                    .ToArray()
            });
        }

        public override void Dispose()
        {
            // The session is released before the base cleanup runs.
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
