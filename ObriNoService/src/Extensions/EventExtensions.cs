/*
 * Flattens a loaded Event and its championships, groups, sessions, officials and promoter into one
 * EventInfo contract object. The caller passes the ids of the race classes that use karts, and
 * each per-championship and per-group kart flag comes from whether that class id is in the list.
 * Run state and start time come from the sessions. The local GetStartTime picks the earliest
 * actual session start, then the earliest scheduled session start, then the event's own scheduled
 * time. Report images and result-publishing settings fall back to, or come from, the promoter.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ObriNoService.Contracts.Dto;

using ObriNo.Core.Extensions;
using RaceManagement.Core.Model;

namespace ObriNoService.Extensions
{
    public static class EventExtensions
    {
        /// <summary>
        /// Promoter and Track are dereferenced directly, so both must be loaded and non-null or
        /// this throws; kartClasses holds race class ids, and HasKarts is true when any
        /// championship's class id is in it.
        /// </summary>
        public static EventInfo ToEventInfo(this Event e, List<int> kartClasses)
        {
            var hasKarts = e.Championships.Any(c => kartClasses.Contains(c.RaceClass.Id));

            var i = new EventInfo
            {
                EventId = e.Id,
                EventDate = e.Date,
                EventEndDate = e.EndDate,
                EventType = e.EventType,
                Name = e.Name,
                PromoterName = e.Promoter.Name,
                PromoterId = e.Promoter.Id,
                DriverNumberDisplayMode = e.NumberDisplayMode,
                KartAssignmentType = e.KartAssignmentType,
                NumberDisplayMode = e.NumberDisplayMode,
                RetainKartAcrossSessions = e.RetainKartAcrossSessions,
                HasKarts = hasKarts,
                UseTransponderMap = e.UseTransponderMap,
                TrackName = e.Track.Name,
                TrackId = e.Track.Id,
                PublishLiveResults = e.PublishResultsToWeb,
                ResultsEventCode = e.ResultsEventCode,
                ShowInWebsiteEventList = e.ShowInWebsiteEventList,
                ScheduledStartTime = e.ScheduledStartTime,
                StartTime = GetStartTime(e)
            };


            // Only championships with at least one round make this a championship event; an event
            // with no championships is not one.
            i.IsChampEvent = e.Championships.Any(c => c.NumberOfRounds > 0);
            i.IsTeamEvent = e.IsTeamEvent;
            // A missing run duration becomes an empty string rather than null.
            i.DefaultRunDuration = e.DefaultRunDuration == null ? string.Empty : e.DefaultRunDuration.EditValue;
            // Each championship receives only the groups of its own race class. The last argument
            // is true only when the class's IsOwnerDriver passes IsFalse and the event uses the
            // transponder map.
            i.Championships = e.Championships.Select(c => c.ToEventChampionshipInfo(e.Groups.Where(g => g.RaceClass.Id == c.RaceClass.Id), e, kartClasses.Contains(c.RaceClass.Id), c.RaceClass.IsOwnerDriver.IsFalse() && e.UseTransponderMap)).ToArray();
            i.Groups = e.Groups.Select(g => g.ToCompetitorGroupInfo(e, kartClasses.Contains(g.RaceClass.Id))).ToArray();
            // Publishing needs all three promoter settings: a non-blank API URI, a non-blank token
            // and a positive site id; a site id of 0 disables it even with credentials present.
            i.ResultPublishEnabled = !string.IsNullOrWhiteSpace(e.Promoter.ResultApiUri) && !string.IsNullOrWhiteSpace(e.Promoter.ResultApiAuthToken) && e.Promoter.ResultsSiteId > 0;
            i.PublicResultsUrl = e.GetResultsUrl();
            i.FirstHeatInOrderOfEntry = e.Promoter.FirstHeatInOrderOfEntry;
            i.ShowGridGeneration = e.ShowGridGeneration.IsTrue();
            // Started once any session has left NotStarted.
            i.IsStarted = e.Sessions.Any(s => s.Status != RaceStatus.NotStarted);
            // Complete once every session has finished or had its result confirmed. Any() is
            // needed because All() is true on an empty list, so an event with no sessions would
            // count as complete.
            i.IsComplete = e.Sessions.Any() && e.Sessions.All(s => s.Status == RaceStatus.Finished || s.Status == RaceStatus.ResultConfirmed);
            // A booking id of "0" is treated the same as a blank one, so such an event does not
            // count as imported.
            i.IsImported = !string.IsNullOrWhiteSpace(e.BookingEventId) && e.BookingEventId != "0";
            i.DefaultGridReportFormat = e.Promoter.DefaultGridReportFormat;
            i.EventOfficials = e.Officials.Select(o => new EventOfficialInfo
            {
                EventOfficialId = o.Id,
                RoleId = o.Role == null ? 0 : o.Role.Id,
                OfficialId = o.Official == null ? 0 : o.Official.Id
            }).ToArray();

            // The event's own image is used when it is set; the promoter's is used only when it is
            // null, so an empty string on the event is kept.
            i.EventReportImageFullName = e.EventReportImageFullName ?? e.Promoter.ReportImageFullName;
            i.EventReportFooterImage = e.EventReportFooterImage ?? e.Promoter.ReportFooterImage;
            i.LastWebUpload = e.LastWebUpload;
            i.CompetitorType = e.CompetitorType;
            i.CompleteEventRequired = e.CompleteEventRequired;
            i.PrimaryTimingSource = e.PrimaryTimingSource;
            i.UkartEventId = e.UkartEventId;
            i.PublishScheduledStartTimes = e.PublishScheduledStartTimes;
            i.PublishSessionRunningTime = e.PublishSessionRunningTime;
            i.PublishNotifications = e.PublishNotifications;
            i.QualifyingSessionPercentageThreshold = e.QualifyingSessionPercentageThreshold;
            return i;
            // Start times are compared only after nulls are filtered out, so FirstOrDefault yields
            // null only when no session has that time. For example, actual starts of 10:05 and
            // 09:40 give 09:40, and scheduled session times are ignored. If no session has any
            // start, the event's ScheduledStartTime is returned, which may itself be null.
            DateTime? GetStartTime(Event evt)
            {
                var startTime = evt.Sessions.Where(s => s.RaceStartTime.HasValue).Select(s => s.RaceStartTime).OrderBy(x=>x).FirstOrDefault();
                if (!startTime.HasValue)
                {
                    startTime = evt.Sessions.Where(s => s.ScheduledStartTime.HasValue).Select(s => s.ScheduledStartTime).OrderBy(x => x).FirstOrDefault();
                }
                return startTime ?? evt.ScheduledStartTime;
            }
        }
    }
}
