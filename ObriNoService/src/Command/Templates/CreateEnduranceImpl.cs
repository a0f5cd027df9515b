/*
 * Creates an endurance event and its sessions inside one NHibernate transaction. It picks a
 * promoter and saves a dummy championship for the requested race class. It then builds the event
 * with competitors, taken from a cached import when one is found and otherwise numbered
 * placeholders. Per group it adds practice and qualifying sessions, scheduled one after another,
 * followed by races that use those sessions as heats. After commit it sends an EventAdded message
 * with the event and session ids, and returns the new event id.
 */
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using ObriNoService.Integrations.Import;
using ObriNo.Core;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Criterion.Lambda;
using RaceManagement.Timing.Engine.Model;
using RaceManagement.Core.Builders;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Championships;
using RaceManagement.Core.Model.Grids;
using RaceManagement.Core.Model.SessionTypes;
using RaceManagement.Core.Model.Tiebreaks;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObriNoService.Command.Templates
{
    public class CreateEnduranceImpl : CommandImplBase<CreateEnduranceArgs, CreateEnduranceArgs.Response>
    {
        private readonly IMessenger _messenger;
        /// <summary>
        /// Disposed in Dispose, so this command owns the session's lifetime.
        /// </summary>
        private readonly ISession _nhSession;
        private readonly IImportClient _importClient;
        private readonly ITimingSettings _timingSettings;

        public CreateEnduranceImpl(
                ISession nhSession,
                IMessenger messenger,
                IImportClient importClient,
                ITimingSettings timingSettings
            )
        {
            _nhSession = nhSession;
            _messenger = messenger;
            _importClient = importClient;
            _timingSettings = timingSettings;
        }

        public override CreateEnduranceArgs.Response Execute(CreateEnduranceArgs args)
        {
            // Captured inside the transaction and read after it, when the EventAdded message is
            // built.
            int newEventId;
            DateTime newEventDate;
            List<Session> newEventSessions = new List<Session>();

            // The message is sent only after this block, so no EventAdded goes out for work that
            // never reached Commit.
            using (ITransaction tx = _nhSession.BeginTransactionEx("Execute"))
            {
                // Holds the latest pre-race session per 1-based group number. A group's qualifying
                // session replaces its practice entry, and the race sessions take these values as
                // heats.
                var sessionPerGroup = new Dictionary<int, Session>();

                // Prefers the default promoter and breaks ties by the lowest Id. SingleOrDefault
                // yields null when no Promoter rows exist.
                Promoter promoter = _nhSession.QueryOver<Promoter>()
                    .OrderBy(p => p.IsDefaultPromoter).Desc.ThenBy(p => p.Id).Asc
                    .Take(1).SingleOrDefault();

                // make up a dummy championship to hold the entries
                Championship champ = Championship.CreateDummy(_nhSession.Load<RaceClass>(args.RaceClassId));
                // Saved ahead of the event, within the same transaction.
                _nhSession.Save(champ);

                EventBuilder eb = new EventBuilder()
                    .WithDate(args.ScheduledStartTime.Date)
                    .WithType(EventType.Endurance)
                    .WithStartTime(args.ScheduledStartTime)
                    .WithPromoter(promoter)
                    .WithTrack(_nhSession.Load<Track>(args.TrackId))
                    .WithName(args.EventName)
                    .WithKartAssignment(args.KartAssignmentType, args.RetainKartAcrossSessions)
                    .WithChampionship(champ, true, "", _timingSettings.UseTransponderMap);

                // NumberDisplayMode is nullable. When it is null, no display mode is set on the
                // builder here.
                if (args.NumberDisplayMode != null)
                {
                    eb.WithNumberDisplayMode((NumberDisplayMode)args.NumberDisplayMode);
                }

                if (_timingSettings.UseTransponderMap)
                {
                    eb.WithTransponderMap();
                }

                // ret is null both when no import id was given and when the cache returns nothing.
                // Either way the placeholder branch below is used.
                var ret = (args.EventImportId != null) ? _importClient.GetCachedImport((Guid)args.EventImportId) : null;

                if (ret != null)
                {
                    // Decides whether blank numbers are auto-assigned, falling back to the
                    // promoter's mode when the request gives none.
                    NumberDisplayMode numberDisplayMode = (args.NumberDisplayMode != null) ? (NumberDisplayMode)args.NumberDisplayMode : promoter.DriverNumberDisplayMode;

                    eb.WithBookingEventId(ret.ExternalEventId);
                    eb.WithBookingEventUri(ret.ImportUri);
                    eb.WithBookingEventSource(ret.EventSource);
                    eb.WithImportDate(DateTime.UtcNow);

                    // Counts only competitors that receive an auto-assigned number. For imported
                    // numbers "", "7", "", the competitors get "1", "7", "2".
                    int noFirstCount = 1;
                    // Walks every competitor of every class in every class group, in import order.
                    foreach (var c in from g in ret.ClassGroups
                                      from cls in g.Classes
                                      from c in cls.Competitors
                                      select new { comp = new { g, cls }, c = c })
                    {
                        Competitor comp = null;

                        // The first lookup matches by external id. Blank ids, the id "0" and
                        // care-of entries skip it.
                        if (!string.IsNullOrWhiteSpace(c.c.ExternalId) && c.c.ExternalId != "0" && !c.c.IsCareOf)
                        {
                            if (champ != null)
                            {
                                comp = champ.Competitors.FirstOrDefault(x => x.ExternalId == c.c.ExternalId);
                            }
                        }

                        // The fallback matches by normalised name. On a hit, the import's ids are
                        // copied onto the existing competitor, so a later external-id lookup finds
                        // it.
                        if (comp == null && (c.c.ExternalId != "0" && !c.c.IsCareOf))
                        {
                            comp = champ.Competitors.FirstOrDefault(x => MatchName(x.Name, c.c.Name));
                            if (comp != null)
                            {
                                comp.ExternalId = c.c.ExternalId;
                                comp.GlobalPrivenexId = c.c.PrivenexId;
                                comp.ThirdPartyId = c.c.ThirdPartyId;
                            }
                        }

                        // New competitor. A blank number is auto-assigned unless the display mode
                        // is TransponderNumber, in which case the blank number is passed through
                        // as it is.
                        if (comp == null)
                        {
                            string number;
                            if (string.IsNullOrWhiteSpace(c.c.Number) && numberDisplayMode != NumberDisplayMode.TransponderNumber)
                            {
                                number = (noFirstCount++).ToString();
                            }
                            else
                            {
                                number = c.c.Number;
                            }

                            eb.WithCompetitor(
                                      number: number,
                                      name: c.c.Name,
                                      rc: champ.RaceClass, 
                                      isNovice: false,
                                      subClass: string.Empty,
                                      transponderNumber: null, 
                                      externalId: c.c.ExternalId,
                                      cg: null,
                                      resultsNickname: c.c.ResultsNickname,
                                      hideOnResults: c.c.HideOnResults,
                                      privenexId: c.c.PrivenexId,
                                      thirdPartyId: c.c.ThirdPartyId);
                        }
                        else
                        {
                            // Existing competitor: refresh its external identifiers, then add it
                            // to the event as it is.
                            comp.GlobalPrivenexId = c.c.PrivenexId;
                            comp.ThirdPartyId = c.c.ThirdPartyId;

                            eb.WithCompetitor(comp, null);
                        }

                        // The sign-on, email, print and last-changed flags are keyed by race class
                        // id plus external id, so they are applied even for entries that matched
                        // an existing competitor.
                        if (c.c.SignedOn)
                        {
                            eb.IsSignedOn(champ.RaceClass.Id, c.c.ExternalId);
                        }
                        eb.WithEmailResults(champ.RaceClass.Id, c.c.ExternalId, c.c.EmailResults);
                        eb.WithPrintLaptimes(champ.RaceClass.Id, c.c.ExternalId, c.c.PrintLaptimes);
                        eb.WithLastBookingChanged(champ.RaceClass.Id, c.c.ExternalId, c.c.LastChanged);
                    }
                }
                else
                {
                    // Without an import, NumberOfCompetitors takes precedence over NumberOfKarts.
                    // When both are zero, the event gets no competitors.
                    if (args.NumberOfCompetitors > 0)
                    {
                        eb.WithAllCompetitorsSignedOn();
                        // ToList() is needed only to force the lazy Select to run, so every driver
                        // is added (Last() on a range runs only the last selector on .NET Core).
                        Enumerable.Range(1, args.NumberOfCompetitors).Select(i => eb.WithCompetitor(i.ToString(), "Driver " + i.ToString(), champ.RaceClass, false)).ToList();
                    }
                    else if (args.NumberOfKarts > 0)
                    {
                        eb.WithAllCompetitorsSignedOn();
                        Enumerable.Range(1, args.NumberOfKarts).Select(i => eb.WithCompetitor(i.ToString(), "Kart " + i.ToString(), champ.RaceClass, false)).ToList();
                    }
                }

                // Saving the event assigns e.Id, which the results code and the returned response
                // depend on.
                Event e = eb.Build();
                _nhSession.Save(e);

                // When results are published and no code is set, the event id becomes the results
                // code.
                if (e.PublishResultsToWeb && string.IsNullOrWhiteSpace(e.ResultsEventCode))
                {
                    e.ResultsEventCode = e.Id.ToString();
                    _nhSession.Update(e);
                }

                // The larger of the two counts is divided by the number of groups and rounded up.
                // With 25 competitors in 3 groups, 25/3 = 8.33 gives 9, so the groups take 9, 9
                // and 7. When both counts are 0, as the import path allows, groupSize is 0 and
                // Take(0) places nobody in the practice or qualifying sessions.
                short groupSize = (short)Math.Ceiling((double)(Math.Max(args.NumberOfCompetitors, args.NumberOfKarts) / (double)args.NumberOfGroups));
                // One running clock is shared across practice, then qualifying, then race
                // sessions.
                DateTime sessionTime = args.ScheduledStartTime;

                if (args.PracticeSettings != null)
                {
                    for (int i = 1; i <= args.NumberOfGroups; ++i)
                    {
                        // A single group keeps the plain name, while several groups get a "Group
                        // N" prefix.
                        string name = args.NumberOfGroups == 1 ? "Practice" : string.Format("Group {0} Practice", i);

                        SessionBuilder sb = new SessionBuilder().WithName(name)
                                .WithType(_nhSession.Get<SessionTypeBase>((int)SessionType.Practice))
                                .NumberOfGridsToPrint(0)
                                .NumberOfResultsToPrint((short)args.PracticeSettings.ResultSheetsToprint)
                                .NumberOfCompetitorResultsToPrint((short)args.PracticeSettings.CompetitorResultsToPrint)
                                .WithStartTime(sessionTime);

                        if (args.NumberOfGroups == 1)
                            sb.ExpectAllInGroup();

                        // On a parse failure sd stays null, no duration is set, and the gap below
                        // falls back to 10 minutes.
                        if (SessionDuration.TryParse(args.PracticeSettings.Duration, out SessionDuration sd))
                            sb.WithDuration(sd);

                        // Group i takes the EventCompetitors slice from (i-1)*groupSize onward,
                        // groupSize long. With groupSize 9, group 2 skips 9 and takes 9.
                        int cursor = (i - 1) * groupSize;
                        short position = 0;
                        foreach (var ec in e.EventCompetitors.Skip(cursor).Take(groupSize))
                        {
                            // Positions restart at 0 for each session, in the order of
                            // EventCompetitors.
                            sb.WithCompetitor(position++, ec);
                        }

                        var p = sb.Build(e);

                        // Remembered so the race sessions can use it as a heat.
                        sessionPerGroup[i] = p;
                        _nhSession.Save(p);

                        newEventSessions.Add(p);

                        // The next session starts at this session's start plus its duration plus a
                        // 10-minute gap. A 15-minute practice at 10:00 puts the next session at
                        // 10:25.
                        var gapBetweenSessions = GetSessionDurationTime(sd);
                        sessionTime = sessionTime.Add(gapBetweenSessions);
                        sessionTime = sessionTime.AddMinutes(10);
                    }
                }

                if (args.QualifyingSettings != null)
                {
                    // Mirrors the practice loop, starting after the last practice session.
                    for (int i = 1; i <= args.NumberOfGroups; ++i)
                    {
                        string name = args.NumberOfGroups == 1 ? "Qualifying" : $"Group {i} Qualifying";

                        SessionBuilder sb = new SessionBuilder().WithName(name)
                                .WithType(_nhSession.Get<SessionTypeBase>((int)SessionType.Qualifying))
                                .NumberOfGridsToPrint(0)
                                .NumberOfResultsToPrint((short)args.QualifyingSettings.ResultSheetsToprint)
                                .NumberOfCompetitorResultsToPrint((short)args.QualifyingSettings.CompetitorResultsToPrint)
                                .WithStartTime(sessionTime);

                        if (args.NumberOfGroups == 1)
                            sb.ExpectAllInGroup();

                        if (SessionDuration.TryParse(args.QualifyingSettings.Duration, out SessionDuration sd))
                            sb.WithDuration(sd);
                        int cursor = (i - 1) * groupSize;
                        short position = 0;
                        foreach (var ec in e.EventCompetitors.Skip(cursor).Take(groupSize))
                        {
                            sb.WithCompetitor(position++, ec);
                        }

                        var p = sb.Build(e);

                        // Overwrites this group's practice entry, so when both exist the races
                        // receive the qualifying sessions as heats.
                        sessionPerGroup[i] = p;

                        _nhSession.Save(p);

                        newEventSessions.Add(p);
                        
                        var gapBetweenSessions = GetSessionDurationTime(sd);
                        sessionTime = sessionTime.Add(gapBetweenSessions);
                        sessionTime = sessionTime.AddMinutes(10);
                    }
                }

                // Holds the previously built race, so consecutive races can be chained.
                Session repechage = null;

                // sessionTime is not advanced in this loop, so every race gets the same start
                // time.
                for (int i = 1; i <= args.NumberOfGroups; ++i)
                {
                    string name = args.NumberOfGroups == 1 ? "Race" : $"Group {i} Race";

                    // Race grids are ordered by qualifying position, with ties broken by which
                    // time was set first.
                    SessionBuilder sb = new SessionBuilder().WithName(name)
                            .WithType(_nhSession.Get<SessionTypeBase>((int)SessionType.Race))
                            .WithGridType(_nhSession.Load<GridTypeBase>(GridType.QualifyingPosition))
                            .WithTiebreak(_nhSession.Get<GridTiebreakBase>(Tiebreak.TimeSetFirst))
                            .NumberOfGridsToPrint((short)args.RaceSettings.GridSheetsToPrint)
                            .NumberOfResultsToPrint((short)args.RaceSettings.ResultSheetsToprint)
                            .NumberOfCompetitorResultsToPrint((short)args.RaceSettings.CompetitorResultsToPrint)
                            .WithStartTime(sessionTime);

                    // With several groups, each race admits groupSize qualifiers.
                    if (args.NumberOfGroups > 1)
                    {
                        sb.WithNumberOfQualifiers(groupSize);
                    }

                    if (SessionDuration.TryParse(args.RaceSettings.Duration, out SessionDuration sd))
                        sb.WithDuration(sd);

                    // Every race receives the heats of all groups, not only its own group's
                    // session.
                    if (sessionPerGroup.Any())
                    {
                        sb.WithHeats(sessionPerGroup.Values);
                    }

                    var r = sb.Build(e);

                    _nhSession.Save(r);

                    newEventSessions.Add(r);

                    // Chains the races: the previous race's Repechage points to the race just
                    // built.
                    if (repechage != null)
                    {
                        repechage.Repechage = r;
                    }

                    repechage = r;
                }

                // Only after Commit are the id and date read back for the message and the
                // response.
                tx.Commit();

                newEventId = e.Id;
                newEventDate = e.Date;
            }

            // Session ids are listed in creation order: practices, then qualifying sessions, then
            // races.
            _messenger.Send(new EventAdded
            {
                EventId = newEventId,
                EventDate = newEventDate,
                SessionIds = newEventSessions.Select(s => s.Id).ToArray()
            });

            return Success(new CreateEnduranceArgs.Response { NewEventId = newEventId });
        }

        /// <summary>
        /// Returns false if either name is blank. Otherwise it collapses runs of spaces,
        /// lower-cases both names and compares them, so "  Kart   Two" matches "kart two".
        /// </summary>
        private bool MatchName(string existingName, string newName)
        {
            if (string.IsNullOrWhiteSpace(existingName) || string.IsNullOrWhiteSpace(newName))
            {
                return false;
            }

            string compareExistingName = string.Join(" ", existingName.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)).ToLower();
            string compareNewName = string.Join(" ", newName.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)).ToLower();

            return compareExistingName.Equals(compareNewName);
        }

        /// <summary>
        /// Returns the scheduling gap for a session. It is 10 minutes for a null duration or an
        /// unlisted unit, the duration's time span for Time and TimePlusLap, and that span plus one
        /// minute for Laps.
        /// </summary>
        TimeSpan GetSessionDurationTime(SessionDuration sd)
        {
            TimeSpan sessionDuration = TimeSpan.FromMinutes(10);

            if (sd != null)
            {
                switch (sd.Units)
                {
                    case SessionDuration.Unit.Time:
                        sessionDuration = sd.ToTimeSpan();
                        break;
                    case SessionDuration.Unit.Laps:
                        sessionDuration = sd.ToTimeSpan().Add(TimeSpan.FromMinutes(1));
                        break;
                    case SessionDuration.Unit.TimePlusLap:
                        sessionDuration = sd.ToTimeSpan();
                        break;
                }
            }

            return sessionDuration;
        }

        /// <summary>
        /// The NHibernate session is disposed before the base class cleanup runs.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();

            base.Dispose();
        }
    }
}
