/*
 * Sets the qualification value of one race competitor, clears its qualification breakdown and
 * broadcasts CompetitorUpdated with refreshed competitor details. A missing race competitor throws
 * before anything changes. After commit, still inside the same using block, the event competitor
 * is turned into an EventCompetitorInfo. CompetitorQueries then decides CanDelete over the same
 * session.
 */
using System;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using ObriNoService.Extensions;
using ObriNoService.Queries;
using ObriNo.Core;
using ObriNo.Core.Data;
using NHibernate;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;

namespace ObriNoService.Command
{
    public class UpdateQualification : CommandBase<
            UpdateQualificationArgs,
            UpdateQualificationArgs.Response,
            UpdateQualificationImpl>
    {
        public override string Name => UpdateQualificationArgs.Command;
    }

    public class UpdateQualificationImpl :
        CommandImplBase<UpdateQualificationArgs, UpdateQualificationArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;

        public UpdateQualificationImpl(ISession nhSession, IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        public override UpdateQualificationArgs.Response Execute(UpdateQualificationArgs args)
        {
            using (var tx = _nhSession.BeginTransactionEx())
            {
                var raceCompetitor = _nhSession.Get<RaceCompetitor>(args.RaceCompetitorId);
                if (raceCompetitor is null)
                {
                    throw new Exception($"RaceCompetitor {args.RaceCompetitorId} not found");
                }

                raceCompetitor.Qualification = args.Qualification;
                // The breakdown is emptied whenever the qualification is set through this command.
                raceCompetitor.QualificationBreakdown.Clear();
                // The event id and number display mode are read before commit. The display mode
                // controls how the competitor info below is built.
                var eventId = raceCompetitor.Session.Event.Id;
                var numberDisplayMode = raceCompetitor.Session.Event.NumberDisplayMode;

                tx.Commit();

                var competitorInfo = raceCompetitor.EventCompetitor.ToEventCompetitorInfo(numberDisplayMode);
                // CanDelete is filled separately. It uses a query over the same session, wrapped
                // in NhSessionWrapper, keyed by the underlying competitor's id.
                competitorInfo.CanDelete = CompetitorQueries.CanDelete(new NhSessionWrapper(_nhSession), raceCompetitor.EventCompetitor.Competitor.Id);
                
                // The message is sent after commit and identifies the competitor by its event
                // competitor id as OriginalEventCompetitorId.
                _messenger.Send(new CompetitorUpdated
                {
                    EventId = eventId,
                    OriginalEventCompetitorId = raceCompetitor.EventCompetitorId,
                    Qualification = raceCompetitor.Qualification,
                    QualificationBreakdown = raceCompetitor.QualificationBreakdown.ToArray(),
                    Competitor = competitorInfo,
                });
            }

            return Success(new UpdateQualificationArgs.Response());
        }

        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
