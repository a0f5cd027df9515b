/*
 * Deletes a competitor together with their event and race entries, but only when no confirmed
 * result and no passing refers to them. Execute does everything in one transaction: the lookup and
 * both guards come first, then bulk deletes run from the most dependent rows upward, race
 * competitors, then event competitors, then the competitor. Any failed guard throws before a
 * delete runs, so nothing changes. The deletion notice is sent after the commit and takes its
 * championship id from the entity loaded at the start.
 */
using System;
using System.Linq;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using NHibernate;
using NHibernate.Linq;
using RaceManagement.Core.Extensions;
using ObriNo.Core;

namespace ObriNoService.Command
{
    public class DeleteCompetitorImpl: 
        CommandImplBase<DeleteCompetitorArgs, DeleteCompetitorArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;

        public DeleteCompetitorImpl(
            ISession nhSession,
            IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        public override DeleteCompetitorArgs.Response Execute(DeleteCompetitorArgs args)
        {
            using (var transaction = _nhSession.BeginTransactionEx())
            {
                var comp = _nhSession.Get<RaceManagement.Core.Model.Competitor>(args.CompetitorId);
                if (comp == null)
                {
                    throw new Exception("Competitor not found");
                }

                // Both history checks run before any delete, so a competitor with race history
                // leaves every table untouched.
                if (_nhSession.Query<RaceManagement.Core.Model.ConfirmedResult>().Any(r => r.RaceCompetitor.EventCompetitor.Competitor.Id == args.CompetitorId))
                {
                    throw new Exception("Unable to delete competitor as they have taken part in at least one race");
                }

                if (_nhSession.Query<RaceManagement.Core.Model.Passing>().Any(p => p.RaceCompetitor.EventCompetitor.Competitor.Id == args.CompetitorId))
                {
                    throw new Exception("Unable to delete competitor as they have laps");
                }

                // Ids are gathered first because the next two bulk deletes filter on them; a
                // competitor with no event entries gives an empty list, and those deletes then
                // match nothing.
                var eventCompetitorsToDelete = _nhSession.Query<RaceManagement.Core.Model.EventCompetitor>()
                    .Where(ec => ec.Competitor == comp)
                    .Select(ec => ec.Id)
                    .ToList();

                // Race competitors go first because they refer to event competitors through
                // EventCompetitor.
                _nhSession.Query<RaceManagement.Core.Model.RaceCompetitor>()
                     .Where(rc => eventCompetitorsToDelete.Contains(rc.EventCompetitor.Id))
                     .Delete();

                _nhSession.Query<RaceManagement.Core.Model.EventCompetitor>()
                    .Where(ec => eventCompetitorsToDelete.Contains(ec.Id))
                    .Delete();

                // The row is removed by a bulk query, and comp is still read afterwards for its
                // championship id.
                _nhSession.Query<RaceManagement.Core.Model.Competitor>()
                    .Where(c => c.Id == args.CompetitorId)
                    .Delete();

                transaction.Commit();

                // Reached only if Commit returned, so a failed commit sends no notice.
                _messenger.Send(new CompetitorDeleted
                {
                    CompetitorId = args.CompetitorId,
                    ChampionshipId = comp.Championship.Id
                });
            }

            return Success(new DeleteCompetitorArgs.Response());
        }

        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
