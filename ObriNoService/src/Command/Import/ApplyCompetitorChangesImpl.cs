/*
 * Applies the accepted import changes to one event's competitors in a single NHibernate
 * transaction, then broadcasts messages about what changed. An addition either re-enables an entry
 * already in the event, or finds or creates a championship competitor, enters it in the event and
 * places it into sessions. Any other change type edits a field on an existing event competitor.
 * While the transaction runs, three collections record the new entries, the updated entries and
 * the session placements. Messages are sent only after commit, so an exception before commit
 * broadcasts nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core;
using ObriNo.Core.Enums;
using ObriNo.Core.Infrastructure.Logging;
using ObriNoService.Contracts.Command.Import;
using ObriNoService.Contracts.Notification;
using ObriNoService.Extensions;
using NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Messages;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Championships;
using RaceManagement.Core.Model.Maintenance;
using Event = RaceManagement.Core.Model.Event;
using NHibernate.Linq;

namespace ObriNoService.Command.Import
{
    public class ApplyCompetitorChangesImpl : CommandImplBase<ApplyCompetitorChangesArgs, ApplyCompetitorChangesArgs.Response>
    {
        /// <summary>
        /// Used only to log additions that are skipped because their import details or championship
        /// cannot be found.
        /// </summary>
        private readonly ILogger _logger;
        /// <summary>
        /// Receives every notification, and only after the transaction has committed.
        /// </summary>
        private readonly IMessenger _messenger;
        private readonly ISession _nhSession;

        public ApplyCompetitorChangesImpl(ISession nhSession, ILogger logger, IMessenger messenger)
        {
            _nhSession = nhSession;
            _logger = logger;
            _messenger = messenger;
        }



        /// <summary>
        /// Throws if the event is missing or was not imported. Otherwise it returns success with an
        /// empty response, even when some accepted changes were skipped or matched no competitor.
        /// </summary>
        public override ApplyCompetitorChangesArgs.Response Execute(ApplyCompetitorChangesArgs args)
        {
            // Each pair is a session and the race competitor placed into it for a newly created
            // event entry. These pairs drive the per-session grid messages after commit.
            List<Tuple<Session, RaceCompetitor>> updatedSessions = new List<Tuple<Session, RaceCompetitor>>();
            List<EventCompetitor> added = new List<EventCompetitor>();
            // Keyed by event competitor id, so several changes to one entry produce a single
            // CompetitorUpdated message. Newly created entries never go here; they are reported
            // through added.
            Dictionary<int, EventCompetitor> updated = new Dictionary<int, EventCompetitor>();
            // Declared outside the transaction block because its NumberDisplayMode is needed when
            // building update messages after commit.
            Event evt;

            // All reads and writes below share this transaction.
            using (var tx = _nhSession.BeginTransactionEx())
            {
                evt = _nhSession.Get<Event>(args.EventId);
                if (evt == null)
                {
                    // Thrown before anything is modified, so the transaction is disposed without
                    // committing.
                    throw new Exception($"Event {args.EventId} not found");
                }


                // An event with a blank booking event id counts as not imported and is rejected
                // before any change is applied.
                if (string.IsNullOrWhiteSpace(evt.BookingEventId))
                {
                    throw new Exception($"Event {args.EventId} was not imported");
                }

                // Loads the event's entries with their competitor and race class in one query, so
                // later lookups run in memory. Additions made in this call are not appended to
                // this list, so matching only ever sees entries that existed before the call.
                var eventCompetitors = _nhSession.Query<Event>()
                    .FetchMany(e => e.EventCompetitors)
                    .ThenFetch(ec => ec.Competitor)
                    .ThenFetch(c => c.RaceClass)
                    .Where(e => e.Id == evt.Id)
                    .SelectMany(e => e.EventCompetitors)
                    .ToList();

                // Loads the championships with their competitors and race class; an addition picks
                // the first championship whose race class id equals the change's.
                var championships = _nhSession.Query<Event>()
                    .FetchMany(e => e.Championships)
                    .ThenFetchMany(c => c.Competitors)
                    .ThenFetch(c => c.RaceClass)
                    .Where(e => e.Id == evt.Id)
                    .SelectMany(e => e.Championships)
                    .ToList();

                // Rejected changes are ignored entirely, and their booking hash is not recorded
                // either.
                foreach (var change in args.Changes.Where(c => c.Acccepted))
                {
                    // Additions draw on the full import record. Every other change type is treated
                    // as an edit of an existing event entry.
                    if (change.Type == ImportChangeType.Addition)
                    {
                        // The import record is matched where its customer id equals the change's
                        // external id; if several match, the first wins.
                        var importCompetitor = args.NewOrChangedCompetitors.FirstOrDefault(ic => ic.CustomerId == change.ExternalId);
                        if (importCompetitor == null)
                        {
                            _logger.Info($"No Import competitor detils found for event {args.EventId}, competitor {change.ExternalId} {change.OriginalNumber} {change.OriginalName} {change.RaceClassName}]");
                            // A skipped addition changes nothing and sends no message.
                            continue;
                        }

                        // If the competitor is already entered, for example after a Removal set
                        // IsRacing to false, the entry is re-enabled instead of a second one being
                        // created.
                        var existing = eventCompetitors.FirstOrDefault(ec => ec.Competitor.Id == change.CompetitorId);
                        if (existing != null)
                        {
                            existing.IsRacing = true;
                            // Indexer assignment overwrites a repeated id instead of throwing, as
                            // Add would.
                            updated[existing.Id] = existing;
                        }
                        else
                        {
                            // A new entry needs a championship for the change's race class.
                            // Without one, the addition is skipped before any competitor is
                            // created.
                            var championship = championships.FirstOrDefault(ch => ch.RaceClass.Id == change.RaceClassId);
                            if (championship == null)
                            {
                                _logger.Info($"No championship found for event {args.EventId}, class {change.RaceClassId} [{change.RaceClassName}]");
                                continue;
                            }

                            // Look for an existing competitor by ID
                            var competitor = championship.Competitors.FirstOrDefault(cc => cc.ExternalId == change.ExternalId);
                            // When no championship competitor carries the external id, a
                            // competitor whose external id is among the record's merged-from
                            // customer ids is reused instead of creating another.
                            if (competitor == null && importCompetitor.MergedFromCustomerIds != null)
                            {
                                competitor = championship.Competitors.FirstOrDefault(cc => importCompetitor.MergedFromCustomerIds.Contains(cc.ExternalId));
                            }
                            if (competitor == null)
                            {
                                // Built from the import record with the championship's race class.
                                // A missing transponder becomes 0 and a missing novice flag
                                // becomes false.
                                competitor = new Competitor
                                {
                                    ExternalId = change.ExternalId,
                                    WasImported = true,
                                    Number = importCompetitor.Number,
                                    Name = importCompetitor.Name,
                                    ResultsNickname = importCompetitor.ResultsNickname,
                                    HideOnResults = importCompetitor.HideOnResults,
                                    PersonalTransponder = importCompetitor.TransponderNumber ?? 0,
                                    RaceClass = championship.RaceClass,
                                    SubClass = importCompetitor.SubClass,
                                    IsNovice = importCompetitor.IsNovice ?? false,
                                    LicenseNumber = importCompetitor.LicenseNumber,
                                    CountryCode = importCompetitor.CountryCode,
                                    MembershipStartDate = importCompetitor.MembershipStartDate,
                                    GlobalPrivenexId = importCompetitor.PrivenexId,
                                    ThirdPartyId = importCompetitor.ThirdPartyId
                                };

                                // The competitor is attached to the championship and saved before
                                // it is entered in the event.
                                championship.AddCompetitor(competitor);
                                _nhSession.Save(competitor);
                            }

                            // The returned event entry is the object that later receives the
                            // booking fields and is announced as added.
                            existing = evt.AddCompetitor(competitor);
                            added.Add(existing);
                            _nhSession.Save(existing);

                            // Places the new entry in the event's sessions. Each yielded race
                            // competitor is saved and remembered for grid messages. The selector
                            // returns a stored transponder whose id or long number equals the
                            // entry's transponder number. Otherwise it creates one with that
                            // number as both constructor arguments. The selector runs during this
                            // loop, before the hire transponder is copied below.
                            foreach (var sessionTup in evt.EnsureInSessions(existing, sessionId: null, isNewCompetitor: true, kart: null, timingSessionId: null, txpSelector: (txMapKartNo, kart) => _nhSession.Query<Transponder>().FirstOrDefault(t => t.Id == existing.TransponderNumber || t.LongNumber == existing.TransponderNumber) ?? new Transponder(existing.TransponderNumber, existing.TransponderNumber) ))
                            {
                                _nhSession.Save(sessionTup.Item2);
                                updatedSessions.Add(sessionTup);
                            }
                        }

                        // Booking fields are overwritten for both re-enabled and new entries. A
                        // missing hire transponder becomes 0 and a missing novice flag becomes
                        // false.
                        existing.HireTransponder = importCompetitor.HireTransponder ?? 0;
                        existing.IsNovice = importCompetitor.IsNovice ?? false;
                        existing.IsLateEntry = importCompetitor.IsLateEntry;
                        existing.IsMember = importCompetitor.IsClubMember;
                        existing.RegistrationOrder = importCompetitor.RegistrationOrder;
                        existing.BookingHash = importCompetitor.BookingHash;
                        existing.TeamName = importCompetitor.TeamName;
                        existing.ExternalTeamId = importCompetitor.ExternalTeamId;
                        existing.Engine = importCompetitor.Engine;
                        existing.Chassis = importCompetitor.Chassis;

                    }
                    else
                    {
                        // Edits find the entry by event competitor id. A change whose id is not
                        // among the event's entries is dropped without logging or any message.
                        var existing = eventCompetitors.FirstOrDefault(ec => ec.Id == change.EventCompetitorId);
                        if (existing != null)
                        {
                            // Update
                            if (change.Acccepted)
                            {
                                // Number, name, personal transponder, sub class, results
                                // visibility, licence, country and third party id are written to
                                // the linked Competitor. The other cases write to the event entry
                                // itself.
                                switch (change.Type)
                                {
                                    // The entry is kept but marked as not racing, so a later
                                    // Addition for the same competitor re-enables it.
                                    case ImportChangeType.Removal:
                                        existing.IsRacing = false;
                                        break;
                                    case ImportChangeType.Number:
                                        existing.Competitor.Number = change.NewValue;
                                        break;
                                    case ImportChangeType.Name:
                                        existing.Competitor.Name = change.NewValue;
                                        break;
                                    case ImportChangeType.Transponder:
                                        // If the text does not parse as an integer, the field is
                                        // left unchanged, but the booking hash is still replaced
                                        // below.
                                        if (int.TryParse(change.NewValue, out int transponder))
                                        {
                                            existing.Competitor.PersonalTransponder = transponder;
                                        }

                                        break;
                                    case ImportChangeType.HiredTransponder:
                                        if (int.TryParse(change.NewValue, out int hiredTx))
                                        {
                                            existing.HireTransponder = hiredTx;
                                        }

                                        break;
                                    case ImportChangeType.Novice:
                                        // bool.TryParse accepts only "true" or "false", ignoring
                                        // case; any other text leaves the flag as it was.
                                        if (bool.TryParse(change.NewValue, out bool novice))
                                        {
                                            existing.IsNovice = novice;
                                        }

                                        break;
                                    case ImportChangeType.SubClass:
                                        existing.Competitor.SubClass = change.NewValue;
                                        break;
                                    case ImportChangeType.HideOnResults:
                                        if (bool.TryParse(change.NewValue, out bool hideOnResults))
                                        {
                                            existing.Competitor.HideOnResults = hideOnResults;
                                        }

                                        break;
                                    case ImportChangeType.LicenseNumber:
                                        existing.Competitor.LicenseNumber = change.NewValue;
                                        break;
                                    case ImportChangeType.IsMember:
                                        if (bool.TryParse(change.NewValue, out bool isMember))
                                        {
                                            existing.IsMember = isMember;
                                        }

                                        break;
                                    case ImportChangeType.IsLateEntry:
                                        if (bool.TryParse(change.NewValue, out bool isLateEntry))
                                        {
                                            existing.IsLateEntry = isLateEntry;
                                        }

                                        break;
                                    case ImportChangeType.CountryCode:
                                        existing.Competitor.CountryCode = change.NewValue;
                                        break;
                                    case ImportChangeType.TeamName:
                                        existing.TeamName = change.NewValue;
                                        break;
                                    case ImportChangeType.ExternalTeamId:
                                        existing.ExternalTeamId = change.NewValue;
                                        break;
                                    case ImportChangeType.Chassis:
                                        existing.Chassis = change.NewValue;
                                        break;
                                    case ImportChangeType.Engine:
                                        existing.Engine = change.NewValue;
                                        break;
                                    case ImportChangeType.ThirdPartyId:
                                        existing.Competitor.ThirdPartyId = change.NewValue;
                                        break;
                                }
                            }

                            // Either way, ignore this change in the future
                            existing.BookingHash = change.NewBookingHash;
                            // The entry is recorded even when no case matched or parsing failed,
                            // so such a change still produces an update message.
                            updated[existing.Id] = existing;
                        }
                    }
                }

                // Commits before any message is sent. An exception above leaves the transaction
                // disposed without commit, and nothing is broadcast.
                tx.Commit();
            }

            // Broadcasting events
            foreach (var ec in added)
            {
                // One event-level CompetitorAdded per new entry, so session, race competitor and
                // kart are null.
                _messenger.Send(new CompetitorAdded
                {
                    EventId = args.EventId,
                    SessionId = null,
                    CompetitorId = ec.Competitor.Id,
                    EventCompetitorId = ec.Id,
                    RaceCompetitorId = null,
                    KartId = null,
                    TransponderNumber = ec.TransponderNumber
                });
            }

            // Covers re-enabled additions and edited entries. Original number and qualification
            // fields are sent empty, and the competitor info uses the event's number display mode.
            foreach (var ec in updated.Values)
            {
                // Either way, send a Competitor updated message
                _messenger.Send(new CompetitorUpdated
                {
                    EventId = args.EventId,
                    OriginalEventCompetitorId = ec.Id,
                    OriginalNumber = "",
                    Qualification = "",
                    QualificationBreakdown = new string[] { },
                    Competitor = ec.ToEventCompetitorInfo(evt.NumberDisplayMode)
                });
            }

            // For each session placement, announces the race competitor and then both grid
            // messages. A session that gains three new competitors is therefore signalled three
            // times.
            foreach (var updatedSession in updatedSessions)
            {
                _messenger.Send(new CompetitorAdded
                {
                    EventId = args.EventId,
                    SessionId = updatedSession.Item1.Id,
                    CompetitorId = updatedSession.Item2.EventCompetitor.Competitor.Id,
                    EventCompetitorId = updatedSession.Item2.EventCompetitorId,
                    RaceCompetitorId = updatedSession.Item2.Id,
                    KartId = null,
                    TransponderNumber = updatedSession.Item2.EventCompetitor.TransponderNumber
                });
                _messenger.Send(new RaceGridChanged
                {
                    EventId = args.EventId,
                    SessionId = updatedSession.Item1.Id
                });
                // Carries the session's current grid and the ids of its qualifying sessions as
                // dependants. The event id is read from the session rather than from the
                // arguments.
                _messenger.Send(new SessionGridChanged
                {
                    EventId = updatedSession.Item1.Event.Id,
                    SessionId = updatedSession.Item1.Id,
                    DependantSessions = updatedSession.Item1.QualifyingSessions.Select(x => x.Id).ToArray(),
                    SessionCompetitors = updatedSession.Item1.GridCompetitors.ToCompetitorInfos(updatedSession.Item1.Event.NumberDisplayMode, true, updatedSession.Item1.Event.CompetitorType).ToArray()
                });
            }



            // Reached only after commit and broadcasting; the response carries no data.
            return Success(new ApplyCompetitorChangesArgs.Response());
        }
    }
}
