/*
 * Applies a partial update to one competitor's entry in an event inside a single NHibernate
 * transaction, then announces the result through the messenger. Execute loads the entry, event and
 * optional race competitor, and either splits a kart-named entry off into a new competitor or
 * copies each supplied field onto the existing entry. A group change also reworks the grids of
 * affected sessions. After commit it sends a CompetitorUpdated message, grid-change messages for
 * touched sessions and, when needed, a championship refresh, then logs the field changes. The
 * command owns the injected session and disposes it.
 */
namespace ObriNoService.Command
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using ObriNo.Core;
    using ObriNo.Core.Extensions;
    using ObriNo.Core.Infrastructure.Logging;
    using ObriNoService.Client;
    using ObriNoService.Contracts.Command;
    using ObriNoService.Contracts.Dto;
    using ObriNoService.Contracts.Notification;
    using ObriNoService.Extensions;
    using ObriNoService.Queries;

    using RaceManagement.Core.Data.NHibernate;
    using RaceManagement.Core.Extensions;
    using RaceManagement.Core.Messages;
    using RaceManagement.Core.Model;
    using RaceManagement.Core.Model.Maintenance;

    public class UpdateCompetitorImpl : CommandImplBase<UpdateCompetitorArgs, UpdateCompetitorArgs.Response>
    {
        /// <summary>
        /// Injected session used for every load, save and the CanDelete query; Dispose closes it.
        /// </summary>
        private readonly NHibernate.ISession _nhSession;
        private readonly IMessenger _messenger;
        private readonly ILogger _logger;

        public UpdateCompetitorImpl(NHibernate.ISession nhSession, IMessenger messenger, ILogger logger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
            _logger = logger;
        }

        /// <summary>
        /// Every optional argument left null (or blank, for some strings) keeps the stored value,
        /// so callers send only the fields they change.
        /// </summary>
        public override UpdateCompetitorArgs.Response Execute(UpdateCompetitorArgs args)
        {
            int eventCompetitorId;
            string oldNumber = null;

            // Sessions whose grid is reworked by a group change, kept so grid notifications go out
            // only after commit.
            var gridChangedSessions = new List<Session>();
            RaceCompetitor rc = null;
            // Audit trail of (field, old, new) text, written to the log after the transaction
            // block.
            List<(string Field, string OldValue, string NewValue)> changes = new List<(string Field, string OldValue, string NewValue)>();
            // Set by IsRacing, Number, PersonalTx and HireTx changes; it decides whether the
            // championship refresh message is sent.
            bool championshipChanged = false;
            // Every load and change up to Commit runs in this one transaction.
            using (var tx = _nhSession.BeginTransactionEx())
            {
                var ec = _nhSession.Get<EventCompetitor>(args.EventCompetitorId);
                var evt = _nhSession.Get<Event>(args.EventId);

                // Read from the original entry before any branch can replace ec.
                var champ = ec.Competitor.Championship;

                // The race competitor is loaded only when an id is supplied; it drives the kart
                // branch and the qualification data in the notification.
                if (args.RaceCompetitorId != null)
                {
					rc = _nhSession.Get<RaceCompetitor>(args.RaceCompetitorId);
                }

                // The split happens only with a race competitor and an entry that looks like a
                // kart. For example, an entry named "Kart 7" whose first kart is also named "Kart
                // 7" qualifies, as does any competitor flagged IsKart.
                if (rc != null && ((ec.Karts.Any() && ec.Name.Equals(ec.Karts.First().Name)) || ec.Competitor.IsKart.IsTrue()))
                {
                    // Existing competitor thought was a kart, need to create a new competitor
                    _logger.Info($"Creating new competitor as {ec.Id} is kart");

                    // Number, championship and class come from the old competitor; name and
                    // nickname come from the arguments. No other argument fields apply in this
                    // branch.
                    var newCompetitor = new Competitor
                        {
                            Number = ec.Competitor.Number,
                            Name = args.CompetitorName,
                            ResultsNickname = args.ResultsNickname,
                            Championship = ec.Competitor.Championship,
                            RaceClass = ec.Competitor.RaceClass
                        };
                        
                    _nhSession.Save(newCompetitor);

                    var newEc = evt.AddCompetitor(newCompetitor, ec.Group);
                    newEc.HireTransponder = ec.TransponderNumber;
                    // The kart list is snapshotted into a fresh set, so the new entry does not
                    // share the old entry's collection.
                    newEc.Karts = new HashSet<Kart>(ec.Karts.ToList());
                    newEc.KartNumber = ec.KartNumber;
                    _nhSession.Save(newEc);
                    eventCompetitorId = newEc.Id;
                    // The race result is moved to the new entry, and ec is switched to it so the
                    // response and notification describe the new entry.
                    rc.EventCompetitor = newEc;
                    _nhSession.Save(rc);
                    ec = newEc;

                }
                else
                {
                    // Captured before the number can change, so listeners can match the competitor
                    // by its previous number.
                    oldNumber = ec.Competitor.Number; 

                    if (args.IsRacing != null)
                    {
                        changes.Add(("IsRacing", $"{ec.IsRacing}", $"{args.IsRacing.Value}"));

                        ec.IsRacing = args.IsRacing.Value;      
                        championshipChanged = true;
                    }

                    // Name, licence, external id and third-party id are skipped when blank, so
                    // they cannot be cleared. Nickname, subclass, country, chassis, engine and
                    // team name only need to be non-null, so an empty string clears them.
                    if (!string.IsNullOrWhiteSpace(args.CompetitorName))
                    {
                        changes.Add(("Name", ec.Competitor.Name, args.CompetitorName));

                        ec.Competitor.Name = args.CompetitorName;                    
                    }

                    if (args.ResultsNickname != null)
                    {
                        changes.Add(("ResultsNickname", ec.Competitor.ResultsNickname, args.ResultsNickname));
                        ec.Competitor.ResultsNickname = args.ResultsNickname;
                    }


                    if (args.HideOnResults != null)
                    {
                        changes.Add(("HideOnResults", $"{ec.Competitor.HideOnResults}", $"{args.HideOnResults}"));
                        ec.Competitor.HideOnResults = args.HideOnResults.Value;      
                    }

                    // The number is recorded and flagged only when it differs from the stored one;
                    // the name is recorded even when it is unchanged.
                    if (args.CompetitorNumber != null && ec.Competitor.Number != args.CompetitorNumber)
                    {
                        changes.Add(("Number", ec.Competitor.Number, args.CompetitorNumber));

                        ec.Competitor.Number = args.CompetitorNumber;    
                        championshipChanged = true;
                    }
            
                    // Runs whenever a number was supplied, even an unchanged one, and only for
                    // events using a transponder map that retain karts across sessions; it aligns
                    // the kart number with ec.Number.
                    if (evt.UseTransponderMap && evt.RetainKartAcrossSessions && args.CompetitorNumber != null && ec.KartNumber != ec.Number)
                    {
                        changes.Add(("KartNumber", ec.KartNumber, ec.Number));
                        ec.KartNumber = ec.Number;
                    }

                    if (!string.IsNullOrWhiteSpace(args.LicenseNumber))
                    {
                        changes.Add(("LicenseNumber", ec.Competitor.LicenseNumber, args.LicenseNumber));

                        ec.Competitor.LicenseNumber = args.LicenseNumber;                    
                    }
                    if (args.SubClass != null)
                    {
                        changes.Add(("SubClass", ec.Competitor.SubClass, args.SubClass));
                        ec.Competitor.SubClass = args.SubClass;
                    }

                    // Like the hire transponder below, this is applied and flagged for the
                    // championship only when the value actually differs.
                    if (args.PersonalTx != null && ec.Competitor.PersonalTransponder != args.PersonalTx.Value)
                    {
                        changes.Add(("PersonalTransponder", $"{ec.Competitor.PersonalTransponder}", $"{args.PersonalTx}"));

                        ec.Competitor.PersonalTransponder = args.PersonalTx.Value;    
                        championshipChanged = true;
                    }               

                    if (!string.IsNullOrWhiteSpace(args.ExternalId))
                    {
                        changes.Add(("ExternalId", ec.Competitor.ExternalId?.ToString() ?? "", args.ExternalId?.ToString() ?? ""));
                        ec.Competitor.ExternalId = args.ExternalId;
                    }

                    if (!string.IsNullOrWhiteSpace(args.ThirdPartyId))
                    {
                        changes.Add(("ThirdPartyId", ec.Competitor.ThirdPartyId?.ToString() ?? "", args.ThirdPartyId?.ToString() ?? ""));
                        ec.Competitor.ThirdPartyId = args.ThirdPartyId;
                    }

                    if (args.MembershipStartDate != null)
                    {
                        changes.Add(("MembershipStartDate", $"{ec.Competitor.MembershipStartDate}", $"{args.MembershipStartDate}"));
                        ec.Competitor.MembershipStartDate = args.MembershipStartDate;      
                    }

                    if (args.CountryCode != null)
                    {
                        changes.Add(("CountryCode", ec.Competitor.CountryCode, args.CountryCode));
                        ec.Competitor.CountryCode = args.CountryCode;
                    }

                    if (args.HireTx != null && ec.HireTransponder != args.HireTx.Value)
                    {
                        changes.Add(("HireTransponder", $"{ec.HireTransponder}", $"{args.HireTx}"));

                        ec.HireTransponder = args.HireTx.Value;    
                        championshipChanged = true;
                    }

                    if (args.IsNovice != null)
                    {
                        changes.Add(("IsNovice", $"{ec.IsNovice}", $"{args.IsNovice}"));
                        ec.IsNovice = args.IsNovice.Value;      
                    }

                    if (args.Chassis != null)
                    {
                        changes.Add(("Chassis", ec.Chassis, args.Chassis));
                        ec.Chassis = args.Chassis;
                    }

                    if (args.Engine != null)
                    {
                        changes.Add(("Engine", ec.Engine, args.Engine));
                        ec.Engine = args.Engine;
                    }

                    if (args.TeamName != null)
                    {
                        changes.Add(("TeamName", ec.TeamName, args.TeamName));
                        ec.TeamName = args.TeamName;
                    }

                    if (args.TeamDrivers != null)
                    {
                        // Lists are logged comma-joined, with a missing current list shown as
                        // empty text.
                        changes.Add(("Drivers", ec.Drivers == null ? "" : string.Join(",", ec.Drivers), string.Join(",", args.TeamDrivers)));

                        // An existing list is cleared and refilled, so the entity keeps the same
                        // list object.
                        if (ec.Drivers == null)
                        {
                            ec.Drivers = new List<string>(args.TeamDrivers);
                        }
                        else
                        {
                            ec.Drivers.Clear();
                            ec.Drivers.AddRange(args.TeamDrivers);
                        }
                    }

                    if (args.AdditionalTransponders != null)
                    {
                        changes.Add(("AdditionalTransponders", ec.AdditionalTransponders == null ? "" : string.Join(",", ec.AdditionalTransponders.Select(t => t.Transponder)), string.Join(",", args.AdditionalTransponders.Select(t => t.Transponder))));

                        // Fresh AdditionalTransponder objects are built from the argument's
                        // transponder and name.
                        var newTransponders = args.AdditionalTransponders.Select(x => new AdditionalTransponder() { Transponder = x.Transponder, Name = x.Name }).ToList();

                        if (ec.AdditionalTransponders == null)
                        {
                            ec.AdditionalTransponders = newTransponders;
                        }
                        else
                        {
                            ec.AdditionalTransponders.Clear();
                            ec.AdditionalTransponders.AddRange(newTransponders);
                        }
                    }
                    
                    if (args.IsMember != null)
                    {
                        changes.Add(("IsMember", $"{ec.IsMember}", $"{args.IsMember}"));

                        ec.IsMember = args.IsMember.Value;
                    }

                    if (args.IsLateEntry != null)
                    {
                        changes.Add(("IsLateEntry", $"{ec.IsLateEntry}", $"{args.IsLateEntry}"));
                        ec.IsLateEntry = args.IsLateEntry.Value;      
                    }

                    if (args.RegistrationOrder != null)
                    {
                        changes.Add(("RegistrationOrder", $"{ec.RegistrationOrder}", $"{args.RegistrationOrder}"));

                        ec.RegistrationOrder = args.RegistrationOrder;
                    }

                    // Captured before the reassignment below, for the grid comparison and the
                    // old-group session filter.
                    var oldGroup = ec.Group;

                    if (args.GroupId != null)
                    {
                        // Logged as the old group id, which is empty text when the entry had no
                        // group.
                        changes.Add(("Group", $"{ec.Group?.Id}", $"{args.GroupId.Value}"));

                        ec.Group = _nhSession.Get<CompetitorGroup>(args.GroupId.Value);
                    }

                    {
                        if (args.IneligibleForChampPoints != null)
                        {
                            changes.Add(("IneligibleForChampPoints", $"{ec.IneligibleForChampPoints}", $"{args.IneligibleForChampPoints}"));

                            ec.IneligibleForChampPoints = args.IneligibleForChampPoints;

                        }

                        if (args.IneligibleForHeatPoints != null)
                        {
                            changes.Add(("IneligibleForHeatPoints", $"{ec.IneligibleForHeatPoints}", $"{args.IneligibleForHeatPoints}"));

                            ec.IneligibleForHeatPoints = args.IneligibleForHeatPoints;

                        }

                        if (args.EligableForBonusPoints != null)
                        {
                            changes.Add(("EligableForBonusPoints", $"{ec.EligableForBonusPoints}", $"{args.EligableForBonusPoints}"));
                            ec.EligableForBonusPoints = args.EligableForBonusPoints.Value;      
                        }


                        // Reached only in the update branch; the kart branch set the new entry's
                        // id instead.
                        eventCompetitorId = ec.Id;
                        _nhSession.SaveOrUpdate(ec.Competitor);

                        // Grids change only when a group id was supplied and it differs from the
                        // old group. This assumes the new group exists.
                        if (args.GroupId != null && oldGroup?.Id != ec.Group.Id)
                        {
                            // Targets sessions that are not finished, expect every group member
                            // and include the old group but not the new one. For these the
                            // competitor no longer belongs on the grid.
                            foreach (var session in evt.Sessions.Where(s => (s.Status == RaceStatus.NotStarted || s.Status == RaceStatus.InProgress) && s.ExpectAllInGroups && s.Groups.Contains(oldGroup) && !s.Groups.Contains(ec.Group)).ToList())
                            {
                                // Materialised first, so removal does not change the sequence
                                // being enumerated.
                                foreach (var c in session.ActiveRaceCompetitors.Where(c => c.EventCompetitor.Id == ec.Id)
                                    .ToList())
                                {
                                    _logger.Info($"UpdateCompetitor: Removing competitor {c.NumberAndName} from session {session.Id} [{session.Name}]");

                                    session.RemoveCompetitor(c);
                                }

                                session.GridLastGenerated = DateTime.Now;

                                // The two loops pick disjoint sessions (the first excludes the new
                                // group, the second requires it), and Distinct later drops any
                                // repeats anyway.
                                gridChangedSessions.Add(session);
                            }

                            // Also add competitor to active sessions expecting all in groups
                            foreach (var session in evt.Sessions.Where(s => (s.Status == RaceStatus.NotStarted || s.Status == RaceStatus.InProgress) && s.ExpectAllInGroups && s.Groups.Contains(ec.Group)).ToList())
                            {
                                // Appends at the end of the grid, using the current active count
                                // as the position, so a grid of 12 places the competitor at 12.
                                // These sessions are also queued for grid notifications.
                                session.AddCompetitor(ec, (short)session.ActiveRaceCompetitors.Count, string.Empty, Enumerable.Empty<string>(), Enumerable.Empty<string>());

                                session.GridLastGenerated = DateTime.Now;

                                gridChangedSessions.Add(session);
                            }
                        }
                    }


                }

                // Messages are sent only after this succeeds, so a failed commit sends none.
                tx.Commit();

                var updated = ec.ToEventCompetitorInfo(evt.NumberDisplayMode);

                // Runs through a wrapper over the same session after commit, so it sees the saved
                // state.
                updated.CanDelete = CompetitorQueries.CanDelete(new NhSessionWrapper(_nhSession),ec.Competitor.Id);

                // OriginalEventCompetitorId is always the requested id; after a kart split it
                // differs from Competitor's id, and OriginalNumber is null. The qualification
                // fields are null when no race competitor was loaded.
                var notification = new CompetitorUpdated()
                    {
                        EventId = args.EventId,
                        OriginalEventCompetitorId = args.EventCompetitorId,
                        OriginalNumber = oldNumber,
                        Qualification = rc?.Qualification,
                        QualificationBreakdown = rc?.QualificationBreakdown.ToArray(),
                        Competitor = updated
                    };

                _messenger.Send(notification);
                foreach (var session in gridChangedSessions.Distinct())
                {
                    // Each touched session gets two messages. This one is marked provisional when
                    // the session is owner-driver.
                    _messenger.Send(new RaceGridChanged{ EventId = session.Event.Id, SessionId = session.Id, Provisional = session.IsOwnerDriver() });
                    _messenger.Send(new SessionGridChanged()
                    {
                        EventId = session.Event.Id,
                        SessionId = session.Id,
                        DependantSessions = session.QualifyingSessions.Select(x => x.Id).ToArray(),
                        SessionCompetitors = session.GridCompetitors.ToCompetitorInfos(evt.NumberDisplayMode, true, evt.CompetitorType).ToArray()
                    });
                }

                // Indiciate if championship may have been affected by change
                if (championshipChanged && champ != null)
                {
                    // Only the championship of the original competitor is named. The kart branch
                    // never sets the flag.
                    _messenger.Send(new EventCompetitorsUpdated()
                    {
                        EventId = args.EventId,
                        ChampionshipIds = new[] { champ.Id }
                    });
                }
        }

            // Example: "Changes: Name: Ann->Bea,Number: 7->12". After a kart split the list is
            // empty and only "Changes: " is logged.
            _logger.Info("Changes: " + string.Join(",", changes.Select(c => $"{c.Field}: {c.OldValue}->{c.NewValue}")));

            // The id is the new entry's after a kart split, otherwise the original entry's.
            return Success(new UpdateCompetitorArgs.Response { EventCompetitorId = eventCompetitorId });

        }

        /// <summary>
        /// The command owns the session, so it is disposed with the command.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
