/*
 * Copies hire and personal transponders from competitors of one event to the matching competitors
 * of another, then announces which championships were touched. Target competitors are filtered by
 * racing status and an optional championship list. Each is matched in the source event by
 * competitor and race class, with a fallback on external id, and all changes are made inside one
 * transaction.
 */
using System.Collections.Generic;
using System.Linq;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using ObriNo.Core;
using ObriNo.Core.Data;
using NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;

namespace ObriNoService.Command
{
    /// <summary>
    /// Ties the command name to its argument, response and handler types.
    /// </summary>
    public class CopyTranspondersFromEvent : CommandBase<CopyTranspondersFromEventArgs, CopyTranspondersFromEventArgs.Response, CopyTranspondersFromEventImpl>
    {
        public override string Name => CopyTranspondersFromEventArgs.Command;
    }

    public class CopyTranspondersFromEventImpl : CommandImplBase<CopyTranspondersFromEventArgs, CopyTranspondersFromEventArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;

        public CopyTranspondersFromEventImpl(ISession nhSession, IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        public override CopyTranspondersFromEventArgs.Response Execute(CopyTranspondersFromEventArgs args)
        {
            // Kept as a set, so a championship with several updated competitors is reported once.
            var updatedChampionships = new HashSet<int>();
            using (var tx = _nhSession.BeginTransactionEx())
            {
                var sourceEvent = _nhSession.Get<Event>(args.OriginalEventId);
                var targetEvent = _nhSession.Get<Event>(args.TargetEventId);

                // An empty ChampionshipIds array means every racing competitor of the target event
                // is included.
                var targetCompetitors = targetEvent.EventCompetitors
                    .Where(c => c.IsRacing &&
                                (args.ChampionshipIds.Length == 0 || args.ChampionshipIds.Contains(c.Competitor.Championship.Id)));

                foreach (var c in targetCompetitors)
                {
                    // The first lookup matches the same competitor in the same race class. If that
                    // finds nothing, the second matches an equal, non-null ExternalId in the same
                    // race class.
                    var t = sourceEvent.EventCompetitors.FirstOrDefault(x => x.IsRacing &&
                                                                             x.Competitor.Id == c.Competitor.Id &&
                                                                             x.RaceClass.Id == c.RaceClass.Id)
                            ?? sourceEvent.EventCompetitors.FirstOrDefault(x => x.IsRacing &&
                                                                                c.Competitor.ExternalId != null &&
                                                                                x.Competitor.ExternalId == c.Competitor.ExternalId &&
                                                                                x.RaceClass.Id == c.RaceClass.Id);
                    if (t != null)
                    {
                        // These are plain property assignments on loaded entities. NHibernate's
                        // change tracking writes them at commit without an explicit Update call.
                        c.HireTransponder = t.HireTransponder;
                        c.Competitor.PersonalTransponder = t.Competitor.PersonalTransponder;
                        updatedChampionships.Add(c.Competitor.Championship.Id);
                    }
                }

                tx.Commit();
            }
            // Sent after the transaction closes, even when no competitor was updated and the
            // championship array is empty.
            _messenger.Send(new EventCompetitorsUpdated()
            {
                EventId = args.TargetEventId,
                ChampionshipIds = updatedChampionships.ToArray()
            });
            return Success(new CopyTranspondersFromEventArgs.Response());
        }

        /// <summary>
        /// The handler owns its NHibernate session and disposes of it with itself.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
