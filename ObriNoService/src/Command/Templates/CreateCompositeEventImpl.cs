/*
 * Creates one event from several templated group entries inside a single NHibernate transaction,
 * then announces it with an EventAdded message. The first entry supplies the promoter and the
 * event-wide settings. Each entry adds a competitor group, numbered placeholder competitors and,
 * through TemplatedSessionBuilder, its sessions. Sessions from all entries are then merged and
 * given consecutive numbers and start times. The injected session is disposed together with the
 * command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNoService.Builders;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto.Template;
using ObriNoService.Contracts.Notification;
using RaceManagement.Core.Builders;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Championships;
using RaceManagement.Timing.Engine.Model;
using NHibernate;
using NHibernate.Criterion.Lambda;

namespace ObriNoService.Command.Templates
{
    public class CreateCompositeEventImpl : CommandImplBase<CreateCompositeEventArgs, CreateCompositeEventArgs.Response>
    {
        private readonly IMessenger _messenger;
        private readonly ISession _nhSession;
        private readonly ITimingSettings _timingSettings;

        public CreateCompositeEventImpl(ISession nhSession, IMessenger messenger, ITimingSettings timingSettings)
        {
            _nhSession = nhSession;
            _messenger = messenger;
            _timingSettings = timingSettings;
        }

        public override CreateCompositeEventArgs.Response Execute(CreateCompositeEventArgs args)
        {
            // An empty list is rejected before any transaction starts, because the first entry is
            // needed for the event-wide settings.
            if (args.GroupEventInfos.Length == 0)
            {
                throw new Exception("No templates supplied");
            }
            // These are declared outside the using block so that values captured inside the
            // transaction are still available for the message after it is disposed.
            NumberDisplayMode numberDisplayMode;
            Event evt;
            Promoter promoter;
            int newEventId;
            DateTime eventDate;
            List<Session> addedSessions = new List<Session>();
            
            using (var tx = _nhSession.BeginTransactionEx("Execute"))
            {
                // Promoter, display mode, transponder map, kart assignment, date and start time
                // come from this entry only. Later entries add groups, tracks, competitors and
                // sessions, and their PublishResults and ShowGridWizard flags are also read.
                var ea = args.GroupEventInfos.First();
                var promoterId = ea.PromoterId;
                // With no explicit id, descending order on IsDefaultPromoter ranks a flagged
                // promoter first, and the lowest Id breaks ties. If no promoter is flagged, the
                // one with the lowest Id is still returned.
                promoter = promoterId.HasValue
                    ? _nhSession.Get<Promoter>(promoterId.Value)
                    : _nhSession.QueryOver<Promoter>().OrderBy(p => p.IsDefaultPromoter).Desc.ThenBy(p => p.Id).Asc.Take(1).SingleOrDefault();
                if (promoter == null)
                {
                    throw new Exception(promoterId.HasValue ? $"Promoter {ea.PromoterId} not found" : "No default promoter found.");
                }

                // This resolved mode drives competitor numbering below, but the builder receives a
                // mode only when the entry sets one explicitly.
                numberDisplayMode = ea.NumberDisplayMode ?? promoter.DriverNumberDisplayMode;

                // Both the global timing setting and the entry must allow it. A null entry value
                // counts as allowing it.
                var useTransponderMap = _timingSettings.UseTransponderMap && (ea.UseTransponderMap ?? true);
                // Assign kart type..
                var kartAssignmentType = ea.KartAssignmentType;
                // Zero is treated as unset, so the promoter's default is used.
                if (kartAssignmentType == 0)
                {
                    kartAssignmentType = promoter.DefaultKartAssignmentType;
                }

                var eventBuilder = new EventBuilder()
                    .WithType(EventType.General)
                    .WithName(args.Name)
                    .WithPromoter(promoter)
                    .WithDate(ea.EventDate.Date)
                    .WithStartTime(ea.StartTime)
                    .WithKartAssignment(kartAssignmentType, ea.RetainKartAcrossSessions)
                    .WithAllocateKartNumbers(ea.AllocateKartNumbers);
                if (ea.NumberDisplayMode.HasValue)
                {
                    eventBuilder.WithNumberDisplayMode(ea.NumberDisplayMode.Value);
                }

                if (useTransponderMap)
                {
                    eventBuilder.WithTransponderMap();
                }

                // Results are published for the whole event if any entry asks for it.
                if (args.GroupEventInfos.Any(x =>x.PublishResults))
                {
                    eventBuilder.PublishResultsToWeb(true);
                }

                // The key is each entry's first race class id, so entries sharing a first class
                // share one dummy championship. An entry with no race classes gets key 0 from
                // FirstOrDefault.
                var class2Champ = new Dictionary<int, Championship>();
                var id2Track = new Dictionary<int, Track>();
                var hasSetTrack = false;

                foreach (var ta in args.GroupEventInfos)
                {
                    var raceClassId = ta.RaceClassIds.FirstOrDefault();
                    Championship champ;
                    if (!class2Champ.TryGetValue(raceClassId, out champ))
                    {
                        // Load is used rather than Get, so no existence check for the race class
                        // happens here.
                        champ = Championship.CreateDummy(_nhSession.Load<RaceClass>(raceClassId));
                        _nhSession.Save(champ);
                        class2Champ[raceClassId] = champ;

                        // createGroup is false because each entry's group is created explicitly
                        // below.
                        eventBuilder.WithChampionship(champ, createGroup: false, useTransponderMap:useTransponderMap);
                    }

                    // IsOwnerDriver is compared with true, so a null value counts as not
                    // owner-driver and the group follows the transponder map.
                    var grp = new CompetitorGroup
                    {
                        Name = ta.GroupName,
                        RaceClass  = champ.RaceClass,
                        ShortCode = ta.GroupCode,
                        EventTemplateId  = ta.TemplateId,
                        EventTemplateName = ta.TemplateName,
                        // If the championship uses txmap (i.e. not owner kart) then setup the
                        // group for use it too
                        UseTxMap = useTransponderMap && !(champ.RaceClass.IsOwnerDriver == true)
                    };

                    eventBuilder.WithCompetitorGroup(grp);
                     
                    Track track;

                    if (!ta.TrackId.HasValue || !id2Track.TryGetValue(ta.TrackId.Value, out track))
                    {
                        // A missing track aborts the whole transaction, and nothing from earlier
                        // entries is saved.
                        track = _nhSession.Get<Track>(ta.TrackId);
                        if (track == null)
                        {
                            throw new Exception($"Track {ta.TrackId} not found");
                        }

                        // Only the first track found becomes the event's track. Later tracks are
                        // only checked to exist.
                        if (!hasSetTrack)
                        {
                            eventBuilder.WithTrack(track);
                        }

                        hasSetTrack = true;
                    }

                    eventBuilder.WithAllCompetitorsSignedOn();

                    // With a null prefix and three competitors, the names are "Driver 1 ", "Driver
                    // 2 " and "Driver 3 ", numbered "1" to "3". Under TransponderNumber the
                    // numbers are left empty.
                    if (ta.NumberOfCompetitors > 0)
                    {
                        // Now add competitor rows
                        var prefix = ta.CompetitorPrefix ?? "Driver";
                        // ToList() forces the lazy Select to run so every competitor is added
                        // (Last() on a range runs only the last selector on .NET Core).
                        Enumerable.Range(1, ta.NumberOfCompetitors).Select(i => eventBuilder.WithCompetitor(
                            (numberDisplayMode == NumberDisplayMode.TransponderNumber ? string.Empty : i.ToString()),
                            $"{prefix} {i} ", champ.RaceClass, grp: grp)).ToList();
                    }
                }

                evt = eventBuilder.Build();
                // The event is saved first so that its Id exists, and that Id is then used as the
                // default results code.
                _nhSession.Save(evt);

                if (evt.PublishResultsToWeb && string.IsNullOrWhiteSpace(evt.ResultsEventCode))
                {
                    evt.ResultsEventCode = evt.Id.ToString();
                    _nhSession.Update(evt);
                }

                // Competitors and their event links are saved explicitly after the event.
                foreach (var ec in evt.EventCompetitors)
                {
                    _nhSession.SaveOrUpdate(ec.Competitor);
                    _nhSession.SaveOrUpdate(ec);
                }

                // Save the sessions
                
                var sessions = args.GroupEventInfos
                    .Select((ta,grpNo)  =>
                    {
                        // Groups are matched by name, so entries that share a group name also
                        // share each other's groups and competitors. The entry's index is passed
                        // as groupNumber.
                        var filteredGroups = evt.Groups.Where(g => g.Name == ta.GroupName).ToList();
                        var filteredCompetitors = evt.EventCompetitors.Where(c => filteredGroups.Contains(c.Group)).ToList();
                        // The inner ToList runs the builder for every entry before the Item1
                        // session lists are flattened and sorted.
                        return new TemplatedSessionBuilder().Build(ta, promoter, evt, filteredGroups, filteredCompetitors, ta.GroupName, nhSession: _nhSession, groupNumber: grpNo);
                    })
                    .ToList()
                    .SelectMany(x => x.Item1)
                    .OrderBy(x => x.Round)
                    .ThenBy(x => x.GroupNumber)
                    .ThenBy(x => x.Sequence)
                    .ToList();
                // Sorting by round, then group, then sequence interleaves groups within each
                // round, so numbering starts at 1 and follows that order.
                var sessionNo = 1;
                var startTime = ea.StartTime;
                foreach (var session in sessions.Select(x => x.Session))
                {
                    session.ScheduledStartTime = startTime;
                    session.Number = sessionNo++;
                    // A session with no duration counts as 10 minutes. After a race there is a
                    // 5-minute gap, otherwise 3. For example, a 10-minute race at 09:00 puts the
                    // next session at 09:15, and an 8-minute practice there puts the one after at
                    // 09:26.
                    var duration = (session.Duration is null ? 10.Minutes() : session.Duration.ToTimeSpan());
                    startTime = startTime.Add(duration + (session.SessionType.IsRace ? 5.Minutes() : 3.Minutes()));
                }

                // Grid generation is offered if any entry requests it or if no sessions were
                // created.
                evt.ShowGridGeneration =
                    args.GroupEventInfos.Any(x => x.ShowGridWizard) || !evt.Sessions.Any();

                tx.Commit();
                // These values are copied after commit so the message can be built outside the
                // transaction.
                newEventId = evt.Id;
                eventDate = evt.Date;
                addedSessions.AddRange(evt.Sessions);
            }

            // The message is sent only after a successful commit. An exception thrown earlier
            // means no EventAdded is sent.
            _messenger.Send(new EventAdded
            {
                EventId = newEventId,
                EventDate = eventDate,
                SessionIds= addedSessions.Select(s => s.Id).ToArray()
            });
            return Success(new CreateCompositeEventArgs.Response
            {
                NewEventId = newEventId
            });
        }

        /// <summary>
        /// The command disposes the NHibernate session passed to its constructor, so that session
        /// must not be used after the command is disposed.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
