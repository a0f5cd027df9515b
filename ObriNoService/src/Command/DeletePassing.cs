/*
 * Deletes a timing passing from a session. For the session held by the timing engine, the engine
 * does the work. Otherwise the stored session removes the passing, the affected passings are saved
 * again, the result is recalculated, and change notifications are sent after the commit.
 */
using System;
using System.Linq;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using ObriNoService.Extensions;
using ObriNo.Core;
using NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Timing.Engine;

namespace ObriNoService.Command
{
    public class DeletePassing : CommandBase<DeletePassingArgs, DeletePassingArgs.Response, DeletePassingImpl>
    {
        public override string Name => DeletePassingArgs.Command;
    }

    public class DeletePassingImpl : CommandImplBase<DeletePassingArgs, DeletePassingArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;

        private ITimingEngine _timingEngine;

        public DeletePassingImpl(ISession nhSession, IMessenger messenger, ITimingEngine timingEngine)
        {
            _nhSession = nhSession;
            _messenger = messenger;
            _timingEngine = timingEngine;
        }

        public override DeletePassingArgs.Response Execute(DeletePassingArgs args)
        {
            // The engine path returns at once and touches neither the database nor the messenger
            // here.
            if (_timingEngine.Race != null && _timingEngine.Race.Id == args.SessionId)
            {
                _timingEngine.DeletePassing(args.SessionId, args.PassingId);
                return Success(new DeletePassingArgs.Response());
            }
            using (var tx = _nhSession.BeginTransactionEx())
            {
                var ses = _nhSession.Get<Session>(args.SessionId);
                if (ses == null)
                    throw new Exception($"Session {args.SessionId} not found");

                // The returned tuple holds the removed passing, the passings changed as a
                // consequence, and the laps freed by the removal.
                var deleted = ses.DeletePassing(args.PassingId);
                var p = deleted.Item1;
                var updatedPassings = deleted.Item2;
                var freedLaps = deleted.Item3;

                _nhSession.Delete(p);
                foreach (var op in updatedPassings)
                {
                    _nhSession.Save(op);
                }

                // The result is recalculated before the commit, so the new result is saved in the
                // same transaction as the deletion.
                ses.RecalculateResult(false);

                tx.Commit();

                // A result change is announced only for sessions whose status is not InProgress.
                if (ses.Status != RaceStatus.InProgress)
                {
                    _messenger.Send(new ConfirmedResultChanged()
                    {
                        SessionId = args.SessionId
                    });
                }

                if (freedLaps.Any())
                {
                    // The sector count is the largest SectorTimes count among competitors of the
                    // first ten freed laps. Counts of 3, 5 and 4 give 5, and no competitors at all
                    // give 0.
                    var numberOfSectors = freedLaps.Take(10).SelectMany(l => l.Competitors).Select(l => l.SectorTimes.Count).OrderByDescending(x => x).FirstOrDefault();
                    // The message lists every freed lap, not only the first ten, each converted
                    // with that shared sector count.
                    _messenger.Send(new LapsChanged()
                    {
                        SessionId = ses.Id,

                        ChangedLaps = freedLaps.Select(l => l.ToLapInfo(numberOfSectors, ses.ChequeredFlagTimestamp, ses)).ToArray(),

                        MaxSequence = ses.MaxLapSequence()
                    });
                }
            }
            return Success(new DeletePassingArgs.Response());
        }

        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
