/*
 * Builds heat grids for the requested groups of one event, saves them, and then notifies listeners
 * about each changed session. Execute loads the event and picks the first grid settings that share
 * a group with the request. It gathers the racing, non-kart competitors in those groups, works out
 * how many fit in one heat, and passes all of this to a TemplateGridBuilder. The sessions the
 * builder returns are saved in one transaction. Messages are sent only after Commit, so a failure
 * before that point means no message goes out. Dispose also disposes the injected NHibernate
 * session, so each instance owns its session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core;
using ObriNo.Core.Extensions;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using ObriNoService.Extensions;
using NHibernate.Linq;
using RaceManagement.Core.Data;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Messages;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.SessionTypes;
using Event = RaceManagement.Core.Model.Event;

namespace ObriNoService.Command
{
    public class GenerateHeatGridsImpl : CommandImplBase<GenerateHeatGridsArgs, GenerateHeatGridsArgs.Response>
    {
        /// <summary>
        /// Dispose disposes this session, so it must not be shared with anything that outlives this
        /// command.
        /// </summary>
        private readonly NHibernate.ISession _nhSession;
        private readonly ITemplateRepository _templateRepository;
        private readonly IMessenger _messenger;

        public GenerateHeatGridsImpl(NHibernate.ISession nhSession, ITemplateRepository templateRepository, IMessenger messenger)
        {
            _nhSession = nhSession;
            _templateRepository = templateRepository;
            _messenger = messenger;
        }

        public override GenerateHeatGridsArgs.Response Execute(GenerateHeatGridsArgs args)
        {
            // Groups are fetched eagerly with the event. SingleOrDefault gives null for an unknown
            // id, and that case is checked inside the transaction below.
            var @event = _nhSession
                .QueryOver<Event>()
                .Where(e => e.Id == args.EventId)
                .Fetch(e => e.Groups).Eager
                .SingleOrDefault();

            // Declared outside the using block so the notification loop can run after the
            // transaction has committed.
            IEnumerable<Session> savedSessions;
            using (var tx = _nhSession.BeginTransactionEx())
            {
                
                // Throwing here, or at any later check, leaves the using block without reaching
                // Commit, so nothing is saved.
                if (@event == null)
                {
                    throw new ArgumentException(string.Format("Event {0} not found", args.EventId));
                }

                // Takes the first settings in GridSettings order that hold any requested group.
                // For example, if groups 3 and 7 are requested, settings A holds 7 and settings B
                // holds 3, whichever of A or B comes first is used for both groups.
                var gridSettings = @event
                    .GridSettings
                    .FirstOrDefault(gs =>
                        gs.Groups.Any(g =>
                            args.Groups.Any(x => x.Id == g.Id)));
                if (gridSettings == null)
                {
                    throw new ArgumentException(
                        string.Format("No settings found for groups [{0}]", string.Join(",", args.Groups.Select(x => x.Id))));
                }

                // Requested group ids that are not among the event's groups are dropped here
                // without an error.
                var groups = @event.Groups.Where(g => args.Groups.Any(x => x.Id == g.Id)).ToList();

                // Keeps only competitors that are racing, are not karts, and belong to one of the
                // selected groups. Distinct removes entries that appear more than once.
                var allCompetitors = @event.EventCompetitors
                    .Where(c => c.IsRacing && !c.Competitor.IsKart.IsTrue() && groups.Contains(c.Group))
                    .Distinct()
                    .ToList();

                int maxInHeat;
                // A MaxOnGrid of 0 means there is no fixed grid size. The size is then derived
                // from the number of racing heats that already exist.
                if (gridSettings.MaxOnGrid == 0)
                {
                    // all competitors must participate in at least one race (heat / practice)
                    var existingHeats = @event.Sessions.Where(x => x.SessionType.Id == SessionTypeBase.RACING && x.HasGroup(groups));
                    // If no racing heats exist yet for these groups, there is no heat count to
                    // divide by, so the request is rejected.
                    var numHeats = existingHeats.Count();
                    if (numHeats == 0)
                    {
                        throw new ArgumentException(
                            string.Format("No heats found for groups [{0}]", string.Join(",", args.Groups.Select(x => x.Id))));
                    }
                    // The product is cast to double before dividing, so the result is rounded up
                    // rather than truncated. For example, 25 competitors with 2 heats each over 4
                    // heats gives 50/4 = 12.5, which becomes 13 per heat.
                    maxInHeat = (int) Math.Ceiling((double) (allCompetitors.Count*gridSettings.HeatsPerDriver)/numHeats);
                }
                else
                {
                    maxInHeat = gridSettings.MaxOnGrid;
                }

                // SplitGrid is true only for ByHeatNumber grouping, and SplitFinals is always
                // false here. Session types come from NHibernate Load, which can return a proxy
                // without reading the row.
                var gridBuilder = new TemplateGridBuilder(_templateRepository, @event.GridTemplateDirectory)
                {
                    PracticeSessionType = _nhSession.Load<SessionTypeBase>(SessionTypeBase.PRACTICE),
                    HeatSessionType = _nhSession.Load<SessionTypeBase>(SessionTypeBase.RACING),
                    FinalSessionType = _nhSession.Load<SessionTypeBase>(SessionTypeBase.FINAL),
                    HeatsPerCompetitor = gridSettings.HeatsPerDriver,
                    LateEntriesOnBackOfGrid = @event.Promoter.LateEntriesOnBackOfGrid,
                    MaxInRace = maxInHeat,
                    SplitGrid = gridSettings.GroupType == HeatGroupType.ByHeatNumber,
                    SplitFinals = false,
                    FirstHeatInRegistrationOrder = @event.Promoter.FirstHeatInOrderOfEntry,
                    KeepGroupsTogether = gridSettings.KeepGroupsTogether,
                };
                // The group name is passed only when more than one group is gridded. A single
                // group gets an empty name.
                gridBuilder
                .WithGroups(groups)
                .WithGroupName(groups.Count > 1 ? gridSettings.Name : "")
                .WithCompetitors(allCompetitors)
                .WithTrack(@event.Track);

                // CreateHeats builds the heats. UpdateHeats applies them to the event and returns
                // the sessions that are saved and announced below.
                var createdHeats = gridBuilder.CreateHeats();
                savedSessions = gridBuilder.UpdateHeats(@event, createdHeats);


                foreach (var savedSession in savedSessions)
                {
                    // SaveOrUpdate either inserts or updates each session, depending on whether it
                    // is already persisted.
                    _nhSession.SaveOrUpdate(savedSession);
                }
                // just being sure
                tx.Commit();
            }

            // Each saved session produces three messages: SessionUpdated, RaceGridChanged and
            // SessionGridChanged.
            foreach (var savedSession in savedSessions)
            {
                _messenger.Send(new SessionUpdated
                {
                    SessionId = savedSession.Id,
                    EventId = savedSession.Event.Id,
                });

                // send old school messages to the client GUI for backwards compatibility
                _messenger.Send(new RaceGridChanged {EventId = savedSession.Event.Id, SessionId = savedSession.Id});
                // Carries the ids of the session's qualifying sessions and its grid competitors.
                // The competitors are formatted using the event's number display mode and
                // competitor type.
                _messenger.Send(new SessionGridChanged
                {
                    EventId = savedSession.Event.Id,
                    SessionId = savedSession.Id,
                    DependantSessions = savedSession.QualifyingSessions.Select(x => x.Id).ToArray(),
                    SessionCompetitors = savedSession.GridCompetitors.ToCompetitorInfos(savedSession.Event.NumberDisplayMode, true, savedSession.Event.CompetitorType).ToArray()
                });
            }

            return Success(new GenerateHeatGridsArgs.Response());
        }

        public override void Dispose()
        {
            // The session is released before the base class cleans up.
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
