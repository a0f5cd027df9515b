/*
 * Allocates transponder numbers to the competitors of one championship in an event, all inside one
 * NHibernate transaction. It loads the event, finds the championship among that event's
 * championships and builds a pool of free numbers. The event itself then assigns numbers from the
 * pool, using one of two strategies picked by the request's allocation type. Once the transaction
 * commits, listeners are told that the event's competitors changed.
 */
using System;
using System.Linq;
using ObriNo.Core;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using Castle.Windsor;
using NHibernate;
using RaceManagement.Core.Extensions;
using log4net;

namespace ObriNoService.Command
{
    public class AllocateTranspondersImpl : CommandImplBase<AllocateTranspondersArgs, AllocateTranspondersArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;

        public AllocateTranspondersImpl(ISession nhSession, IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        public override AllocateTranspondersArgs.Response Execute(AllocateTranspondersArgs args)
        {
            using (var tx = _nhSession.BeginTransactionEx())
            {
                var evn = _nhSession.Get<RaceManagement.Core.Model.Event>(args.EventId);
                if (evn == null)
                {
                    throw new Exception($"Event {args.EventId} not found");
                }

                var championship = evn.Championships.FirstOrDefault(c => c.Id == args.ChampionshipId);
                if (championship == null)
                {
                    throw new Exception($"Championship {args.ChampionshipId} not found");
                }
                
                var allTransponders = _nhSession.QueryOver<RaceManagement.Core.Model.Transponder>().List();
                // The pool is the request's missing numbers followed by the numbers 1 to 200 that
                // no stored transponder Id uses. For example, with Ids 1 to 3 stored and missing
                // numbers [7], the pool is [7, 4, 5, 6, 7, 8, ..., 200], so 7 appears twice
                // because Concat keeps duplicates.
                var availableTransponderNumbers = (args.MissingTransponderNumbers.Concat(Enumerable.Range(1,200).Except(allTransponders.Select(t => t.Id)))).ToList();

                switch (args.AllocationType)
                {
                    case Contracts.Dto.AllocationTypeInfo.SetSequentialTransponderNumbers:
                        evn.AssignSequentialTransponders(championship, args.FirstTransponderNumber, availableTransponderNumbers);
                        break;
                    // Any allocation type other than sequential falls through to matching the
                    // competitor number.
                    default:
                        evn.AssignTranspondersMatchingCompetitorNumber(championship, args.FirstTransponderNumber, availableTransponderNumbers);
                        break;
                }

                // If Commit throws, the exception propagates and no notification is sent.
                tx.Commit();
                _messenger.Send(new EventCompetitorsUpdated {EventId = args.EventId, ChampionshipIds = new[] { args.ChampionshipId }});
            }

            return this.Success(new AllocateTranspondersArgs.Response());

        }

        /// <summary>
        /// The session passed to the constructor is disposed here, so this instance owns it.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
