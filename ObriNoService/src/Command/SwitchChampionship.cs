/*
 * Moves an event's championship scores from one championship to another. The event and both
 * championships are loaded in one transaction, and each missing one throws before any change. The
 * event's own switch yields competitor changes, which drive the removal from the source table. The
 * target table is filled from the event's scored sessions and from merges, both grouped by round.
 * Both tables are saved and committed, and ChampionshipChanged is sent only after the transaction
 * block ends.
 */
using System;
using System.Linq;
using ObriNoService.Contracts;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using ObriNoService.Extensions;
using ObriNo.Core;
using NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Championships;

namespace ObriNoService.Command {
public class SwitchChampionship : CommandBase<SwitchChampionshipArgs,
SwitchChampionshipArgs.Response, SwitchChampionshipImpl>
{
    public override string Name
    {
        get { return SwitchChampionshipArgs.Command; }
    }
}

public class
SwitchChampionshipImpl : CommandImplBase<Contracts.Command.SwitchChampionshipArgs,
Contracts.Command.SwitchChampionshipArgs.Response>
{
    private readonly ISession _nhSession;
    private readonly IMessenger _messenger;

    public SwitchChampionshipImpl(
        ISession nhSession,
		IMessenger messenger)
    {
        _nhSession = nhSession;
        _messenger = messenger;
    }

    public override SwitchChampionshipArgs.Response Execute(SwitchChampionshipArgs args)
    {
        using (var tx = _nhSession.BeginTransactionEx())
        {
            var ev = _nhSession.Get<Event>(args.EventId);

            // guard:
            if (ev == null)
            {
                throw new Exception($"Event {args.EventId} not found");
            }

            var fromChampionship = _nhSession.Get<Championship>(args.FromChampionshipId);
            if (fromChampionship == null)
            {
                throw new Exception($"Championship {args.FromChampionshipId} not found");
            }

            var toChampionship = _nhSession.Get<Championship>(args.ToChampionshipId);
            if (toChampionship == null)
            {
                throw new Exception($"Championship {args.ToChampionshipId} not found");
            }

            // competitorChanges is kept for RemoveScores below, so the switch on the event must
            // run first.
            var competitorChanges = ev.SwitchChampionship(fromChampionship, toChampionship);
            // Take(1) keeps SingleOrDefault from throwing on duplicate tables; when none exists, a
            // new unsaved table is created and later inserted by SaveOrUpdate.
            var fromChampionshipTable = _nhSession.QueryOver<ChampionshipTable>()
                .Where(t => t.Championship.Id == args.FromChampionshipId)
                .Take(1)
                .SingleOrDefault() ?? new ChampionshipTable { Championship = fromChampionship };
            var toChampionshipTable = _nhSession.QueryOver<ChampionshipTable>()
                .Where(t => t.Championship.Id == args.ToChampionshipId)
                .Take(1)
                .SingleOrDefault() ?? new ChampionshipTable { Championship = toChampionship };

            // Only serves as the alias target in the join expression below, so its null value is
            // never read.
            Event mergeEvent = null;

            // Keeps sessions with a positive round and at least one points entry, grouped by
            // round; sessions A and B in round 3 and C in round 5 give {3: [A, B], 5: [C]}, and
            // round 0 or no round is left out.
            var registeredEvents = ev.Sessions
                .Where(s => s.ChampRound.HasValue && s.ChampRound.Value > 0 && s.ChampPoints.Any())
                .ToLookup(x => x.ChampRound.Value)
                .ToDictionary(x => x.Key, x => x.ToList());

            // Round > 0 is filtered in the query, so ChampRound.Value below has a value; the
            // ChampPoints check runs in memory after List().
            var mergePoints = _nhSession.QueryOver<Merge>()
                .JoinAlias(m => m.Events, () => mergeEvent)
                .Where(() => mergeEvent.Id == args.EventId)
                .And(m => m.ChampRound > 0)
                .List()
                .Where(m => m.ChampPoints.Any())
                .ToLookup(x => x.ChampRound.Value)
                .ToDictionary(x => x.Key, x => x.ToList());

            // Removal uses this event's competitor changes; adding uses the grouped sessions and
            // merges.
            fromChampionshipTable.RemoveScores(ev, competitorChanges);
            toChampionshipTable.AddEventScores(ev, registeredEvents, mergePoints);

            _nhSession.SaveOrUpdate(fromChampionshipTable);
            _nhSession.SaveOrUpdate(toChampionshipTable);

            tx.Commit();
        }

        // Sent outside the using block, so it is reached only after Commit succeeded.
        _messenger.Send(new ChampionshipChanged
        {
            EventId = args.EventId,
            FromChampionshipId = args.FromChampionshipId,
            ToChampionshipId = args.ToChampionshipId,
        });

        return Success(new SwitchChampionshipArgs.Response());
    }

    public override void Dispose()
    {
        _nhSession.Dispose();
        base.Dispose();
    }
}
}
