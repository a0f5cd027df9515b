/*
 * Reports whether one competitor in an event is excluded from the meeting, with the exclusion
 * message and mapped exclusion type, and summarises the finished or result-confirmed sessions that
 * competitor raced in. An unknown event or competitor id stops the command with an exception. The
 * session summaries need two extra lookups, the ids of sessions with stops and the kart classes,
 * each fetched once and shared by every summary. The object owns its read-only session and
 * disposes it.
 */
using System;
using System.Linq;
using ObriNo.Core.Extensions;
using ObriNoService.Extensions;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Extensions;

namespace ObriNoService.Command
{
    using RaceManagement.Core.Model;
    using Contracts.Command;

    public class GetMeetingExclusionInfoImpl : CommandImplBase<GetMeetingExclusionInfoArgs, GetMeetingExclusionInfoArgs.Response>
    {
        private readonly IReadOnlySession _nhSession;

        public GetMeetingExclusionInfoImpl(IReadOnlySession nhSession)
        {
            _nhSession = nhSession;
        }

        public override GetMeetingExclusionInfoArgs.Response Execute(GetMeetingExclusionInfoArgs args)
        {
            var evt = _nhSession.Get<Event>(args.EventId);
            if (evt == null)
                throw new Exception($"Event {args.EventId} not found");

            // The competitor is searched only among this event's own competitors, so an id that
            // belongs to another event is reported as not found.
            var competitor = evt.EventCompetitors.FirstOrDefault(x => x.Id == args.EventCompetitorId);
            if (competitor == null)
                throw new Exception($"EventCompetitor {args.EventCompetitorId} not found");

            var isExcluded = competitor.ExcludedFromMeeting.IsTrue();
            var comment = competitor.ExclusionMessage;
            // Exclusion type ids 6 and 9 map to Exclude and Disqualify; any other id, or no
            // exclusion type, maps to None.
            var exclusionType = competitor.ExclusionType?.Id
                switch
                {
                    6 => ObriNo.Core.Enums.ExcludeFromMeetingType.Exclude,
                    9 => ObriNo.Core.Enums.ExcludeFromMeetingType.Disqualify,
                    _ => ObriNo.Core.Enums.ExcludeFromMeetingType.None
                };

            // Any session where the competitor raced successfully
            var sessions = evt.Sessions.Where(s => (s.Status == RaceStatus.Finished || s.Status == RaceStatus.ResultConfirmed)
                                                   && s.ActiveRaceCompetitors.Any(c => c.EventCompetitor.Id == args.EventCompetitorId)).ToList();

            // One query covers all matching session ids, and each summary then only checks
            // membership, so an empty session list gives an empty array.
            var sessionsWithStops = _nhSession.GetSessionsWithStops(sessions.Select(x => x.Id));
            var kartClasses = _nhSession.GetKartClasses();

            return Success(new GetMeetingExclusionInfoArgs.Response
            {
                IsExcluded = isExcluded,
                Comment = comment,
                ExclusionType = exclusionType,
                CompetitorSessions = sessions.Select(s => s.ToSessionInfo(
                    Enumerable.Empty<SessionEvent>(), false, kartClasses, sessionsWithStops.Contains(s.Id))).ToArray()
            });
       }

       /// <summary>
       /// The injected session is disposed here, so it must not be used once the command is
       /// finished.
       /// </summary>
       public override void Dispose()
       {
           _nhSession.Dispose();
           base.Dispose();
       }
    }
}
