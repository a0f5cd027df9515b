/*
 * Turns an Event, its lap passings, merges and driver notifications into one ResultsUpload for a
 * results site. CreateExportModel fills the event-level fields and hands each published session to
 * CreateResultSession. That method turns complete laps into per-competitor lap DTOs and flags
 * personal and overall bests by changing those shared DTO objects, then builds the entries and
 * calls BuildSessionResult and CreateSessionResult for the confirmed results. The provisional
 * flag, through ShouldPublish, decides whether a session's status, penalties, laps and results are
 * sent. A final upload recalculates Finished sessions first, so building the model changes them.
 * Merges go through CreateResultMerge.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Model;
using RaceManagement.Core;
using RaceManagement.Core.Model;
using RaceManagement.Core.ResultsIntegration;
using RaceManagement.Exports.Extensions;
using TimeStamp = ObriNo.Core.Model.TimeStamp;

namespace RaceManagement.Exports
{
    /// <summary>
    /// Has no fields, so each CreateExportModel call builds a fresh model from its arguments. The
    /// state that matters lives inside one CreateResultSession call: lap and sector DTOs are held
    /// by reference in several dictionaries at once, so a flag set late through one dictionary is
    /// seen through all of them.
    /// </summary>
    public class JsonResultBuilder
    {
        /// <summary>
        /// Precondition: evt.Promoter.ResultsSiteId must have a value, since .Value on an empty
        /// nullable throws InvalidOperationException. A null eventName or eventCode falls back to
        /// the event's own name or results code. The passings dictionary is keyed by session Id and
        /// shared by every session. The full notification list goes to each session and is filtered
        /// there.
        /// </summary>
        public ResultsUpload CreateExportModel(Event evt,
            IDictionary<int, List<CompetitorLap>> passingsBySession,
            IEnumerable<Merge> merges,
            List<SpecificDriverNotification> notifications,
            string eventCode,
            string eventName,
            bool provisional,
            bool hide)
        {
            // Result versions are shown for the whole event if any group's class is owner-driver.
            bool isOwnerDriver = evt.Groups.Any(g => g.RaceClass.IsOwnerDriver.IsTrue());
            // Takes the status of the session with the latest scheduled start. With no sessions,
            // FirstOrDefault yields the default RaceStatus value. Only this one session decides
            // EventComplete, so an earlier session that is still running does not hold it back,
            // and a later Running session gives false even after earlier ones have finished.
            RaceStatus lastSessionStatus = evt.Sessions.OrderByDescending(s => s.ScheduledStartTime).Select(s => s.Status).FirstOrDefault();
            // Finished counts as well as ResultConfirmed, so an event can be marked complete
            // before its last session's results are confirmed.
            bool publishEvent = lastSessionStatus is RaceStatus.ResultConfirmed or RaceStatus.Finished;
            // Sessions flagged DisableWebResults are skipped before they are built, and the rest
            // are taken in scheduled start order. A built session with no entries is dropped
            // unless scheduled start times are published. Classes holds each distinct class code
            // once and skips groups with no class. Officials is null when the event lists none,
            // and only IsRacing entries become competitors.
            return new ResultsUpload
            {
                TimingSystemId = evt.Promoter.ResultsSiteId!.Value,
                EventId = evt.Id.ToString(),
                EventUuid = evt.TimingUuid,
                ChampCode = evt.ResultsChampCode,
                EventName = eventName ?? evt.Name,
                EventDate = evt.Date,
                EventYear = evt.Date.Year,
                EventCode = eventCode ?? evt.ResultsEventCode,
                EventComplete = publishEvent,
                TrackName = evt.Track.Name,
                TrackLength = evt.Track.Length,
                BookingEventId = evt.BookingEventId,
                BookingEventUri = evt.BookingEventUri,
                BookingSource = evt.BookingEventSource.ToString(),
                Provisional = provisional,
                Hidden = hide,
                PublishScheduledStartTimes = evt.PublishScheduledStartTimes,
                PublishNotifications = evt.PublishNotifications,
                ShowNationality = evt.Promoter.ShowNationality.GetValueOrDefault(),
                PublishSessionRunningTime = evt.PublishSessionRunningTime,
                LiveTimingAccountName = evt.LiveTimingAccountName,
                Classes = evt.Groups
                    .Where(g => g?.RaceClass != null)
                    .Select(g => g.RaceClass.Code)
                    .Distinct()
                    .ToArray(),
                Officials = evt.Officials?.Select(o => new ResultOfficial
                {
                    Role = o.Role.Role,
                    Name = o.Official.Name,
                    Base64Signature = GetImageAsBase64String(o.Official.SignatureImagePath),
                }).ToArray(),
                Competitors = evt.EventCompetitors
                    .Where(c => c.IsRacing)
                    .Select(CreateResultCompetitor).ToList(),
                Sessions = evt.Sessions
                    .Where(s => !s.DisableWebResults)
                    .OrderBy(s => s.ScheduledStartTime)
                    .Select(c => CreateResultSession(c, passingsBySession, provisional, isOwnerDriver, notifications))
                    .Where(s => s != null && (evt.PublishScheduledStartTimes || s.Competitors.Any())).ToList(),
                Merges = merges
                    .Where(s => !s.DisableWebResults)
                    .Select(m => CreateResultMerge(m, evt.UseTransponderMap))
                    .ToList()
            };
        }

        /// <summary>
        /// Any failure reading the signature file, or a missing path or file, gives an empty string
        /// instead of an exception.
        /// </summary>
        private string GetImageAsBase64String(string? filePath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                    return "";

                // Reads the whole file into memory before encoding. Base64 output is about a third
                // larger, e.g. 3000 bytes give 4000 characters.
                var bytes = File.ReadAllBytes(filePath);
                return Convert.ToBase64String(bytes);
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Builds the event-level entry, which is separate from the per-session entries built in
        /// CreateResultSession. IsNovice is true or null, never false, and a blank sub-class
        /// becomes null. With no linked Competitor, TimingCompetitorId is an empty string and the
        /// other Competitor fields read through ?. are null.
        /// </summary>
        private static ResultCompetitor CreateResultCompetitor(EventCompetitor c)
        {
            return new ResultCompetitor
            {
                Number = c.Number,
                Name = FormatName(c.Name, c.Competitor?.ResultsNickname) ?? null,
                HideName = c.Competitor?.HideOnResults ?? false,
                ClassCode = c.RaceClass.Code,
                SubClassCode = string.IsNullOrWhiteSpace(c.SubClass) ? null : c.SubClass,
                IsNovice = c.IsNovice ? true : null,
                TimingEventCompetitorId = c.Id.ToString(),
                TimingCompetitorId = c.Competitor?.Id.ToString() ?? "",
                PrivenexCustomerId = c.Competitor?.ExternalId,
                PrivenexGlobalId = c.Competitor?.GlobalPrivenexId,
                BookingId = c.Competitor.ExternalId,
                Chassis = c.Chassis,
                Engine = c.Engine,
                TeamName = c.TeamName,
                ExternalTeamId = c.ExternalTeamId,
                IsClubMember = c.IsMember,
                CountryCode = c.Competitor.CountryCode,
                LicenceNumber = c.Competitor?.LicenseNumber,
                ThirdPartyId = c.Competitor?.ThirdPartyId,
                NumberBackgroundColour = c.GetNumberPlateColour(),
                NumberForegroundColour = c.GetNumberPlateTextColour()
            };
        }

        private static bool ShouldPublish(bool provisional, RaceStatus state)
        {
            // A final upload always publishes. A provisional upload publishes a session only once
            // it is ResultConfirmed. Otherwise its status is sent as Unknown, and penalties, laps and
            // results are sent empty.
            return !provisional || state == RaceStatus.ResultConfirmed;
        }
        
        /// <summary>
        /// Builds one session in a fixed order: optional recalculation, then lap DTOs and best
        /// flags from the passings, then the class and entry lists, then the confirmed results and
        /// weather, and last the race-wide best times taken from the built results. Each later step
        /// reads flags or results set by an earlier one, so the order matters.
        /// </summary>
        private static ResultSession? CreateResultSession(Session s, IDictionary<int, List<CompetitorLap>> passingsBySession,
            bool provisional,
            bool isOwnerDriver,
            List<SpecificDriverNotification> notifications)
        {
            // Only a final upload of an issued session recalculates its result, so the confirmed
            // results read below are current. This mutates the session object.
            if (!provisional)
            {
                // ResultConfirmed sessions are not recalculated, so their stored confirmed results
                // are sent as they are.
                if (s.Status == RaceStatus.Finished)
                {
                    s.RecalculateResult();
                }
            }

            // All three dictionaries are keyed by RaceCompetitorId. The best-lap and best-sector
            // entries point to the same DTO objects held in the lap lists, so flags set on them
            // after this loop also show on the laps that are sent.
            var lapsByCompetitor = new Dictionary<int, List<CompetitorLapDto>>();
            var bestLapByCompetitor = new Dictionary<int, CompetitorLapDto>();
            var sectorsByCompetitor = new Dictionary<int, Dictionary<string, CompetitorLapSector>>();
            // A session with no entry in passingsBySession leaves all three dictionaries empty.
            // Its entries then get null laps, and no lap or sector gets a best flag.
            if (passingsBySession.TryGetValue(s.Id, out var sessionPassings))
            {
                // Incomplete laps are dropped before positions are worked out, so they neither
                // take a position nor count as a competitor's latest lap.
                var activeLaps = sessionPassings.Where(x => x.IsComplete).ToList();
                var activeLapsByRaceCompetitor = new Dictionary<int, CompetitorLap>();
                foreach (var act in activeLaps)
                {
                    // Overwriting here before ranking puts this lap in place of the competitor's
                    // older lap, so each competitor appears once in the ranking.
                    activeLapsByRaceCompetitor[act.RaceCompetitorId] = act;
                    // Running position after this lap: every competitor's latest completed lap so
                    // far, ordered by most laps then earliest line crossing. Example: A on lap 5
                    // at 300s and B on lap 5 at 302s gives A 1 and B 2. Laps must arrive in
                    // crossing order for this to be right. Non-race sessions always get position
                    // 0.
                    var position = s.SessionType.IsRace
                        ? activeLapsByRaceCompetitor.Values.OrderByDescending(x => x.LapNumber).ThenBy(x => x.LatestSfTimestamp).ToList().IndexOf(act) + 1
                        : 0;
                    // A competitor's list is created on their first complete lap. Competitors with
                    // no complete lap have no key, and GetLaps returns null for them.
                    if (!lapsByCompetitor.TryGetValue(act.RaceCompetitorId, out var compLapList))
                    {
                        compLapList =  new List<CompetitorLapDto>();
                        lapsByCompetitor[act.RaceCompetitorId] = compLapList;
                    }

                    // RaceTime is the time from race start to this lap's line crossing, e.g. a
                    // crossing at 612.5s with a start at 12.5s gives 600s. A session with no race
                    // start sends zero.
                    var lapDto = new CompetitorLapDto
                    {
                        LapNumber = act.LapNumber,
                        LapTime = act.LapTime.Time,
                        RaceTime = s.RaceStartTimestamp == null ? TimeStamp.Zero : act.LatestSfTimestamp - s.RaceStartTimestamp.Value,
                        Position = position,
                        TyreType = MapTyreType(act.TyreType),
                        LapTimeDisallowed = act.LapTimeDisallowed
                    };
                    // Lap 0 and laps of 5 seconds or less never count as a personal best lap. A
                    // faster later lap replaces the stored best, but an equal time keeps the
                    // earlier lap.
                    if (act.LapNumber > 0 && act.LapTime.Time > new TimeStamp(5d))
                    {
                        // Example: with a stored best of 62.4s, a 61.9s lap replaces it, and a
                        // later 61.9s lap leaves the first 61.9s lap stored.
                        if (!bestLapByCompetitor.TryGetValue(act.RaceCompetitorId, out var bl) || bl.LapTime > lapDto.LapTime)
                        {
                            bestLapByCompetitor[act.RaceCompetitorId] = lapDto;
                        }
                    }

                    // Holds this lap's sector DTOs only. The same objects may also be stored as
                    // the competitor's best sectors.
                    var sectorDtos = new List<CompetitorLapSector>();
                    if (!sectorsByCompetitor.TryGetValue(act.RaceCompetitorId, out var bestSectors))
                    {
                        bestSectors = new Dictionary<string, CompetitorLapSector>();
                        sectorsByCompetitor[act.RaceCompetitorId] = bestSectors;
                    }
                    // Sector keys come from the index, so the first sector time is S1, the second
                    // S2, and so on. A null entry still takes its slot with a null time, which
                    // keeps later sectors on the right key.
                    for (int i = 0; i < act.SectorTimes.Count; i++)
                    {
                        var actSector = act.SectorTimes[i];
                        var sectorTime = actSector?.SectorTime;
                        var lapDtoSector = new CompetitorLapSector
                        {
                            SectorId = $"S{i + 1}",
                            SectorTime = sectorTime
                        };
                        // Every sector goes on the lap, including sectors from lap 0 and slower
                        // ones.
                        sectorDtos.Add(lapDtoSector);
                        // Sectors from lap 0 still appear on the lap, but they never count toward
                        // best sectors. An equal or slower sector time keeps the stored best.
                        if (act.LapNumber > 0)
                        {
                            // The key is rebuilt here from the same index, so it matches the
                            // SectorId given to the lap's sector just above.
                            if (bestSectors.TryGetValue($"S{i + 1}", out var bestSector))
                            {
                                if (bestSector.SectorTime <= sectorTime)
                                {
                                    continue;
                                }
                            }

                            // Storing the lap's own sector object means the personal and overall
                            // best flags set after the loop also appear on this lap's sector.
                            bestSectors[$"S{i + 1}"] = lapDtoSector;
                        }
                    }

                    // A lap with no sector times sends null rather than an empty list.
                    lapDto.SectorTimes = sectorDtos.Any() ? sectorDtos : null;
                    
                    // Laps are appended in the order the passings arrive, which is also the order
                    // GetTyreTypes later walks through them.
                    compLapList.Add(lapDto);
                }
            }

            // Runs after every lap is processed, so each competitor's stored best is final before
            // it is flagged.
            CompetitorLapDto? overallBestLap = null;
            foreach (var cbl in bestLapByCompetitor)
            {
                // Each competitor's stored best lap is flagged as a personal best. Only the
                // fastest of these is also flagged as the overall best; on a tie, whichever the
                // dictionary yields first wins.
                cbl.Value.IsPBestLap = true;
                // A strictly faster time replaces the candidate, e.g. bests of 61.9s and 62.4s
                // make 61.9s the overall best.
                if (overallBestLap == null || overallBestLap.LapTime > cbl.Value.LapTime)
                {
                    overallBestLap = cbl.Value;
                }
            }

            // Null only when no competitor has a lap past lap 0 that is over 5 seconds.
            if (overallBestLap != null)
            {
                overallBestLap.IsBestLap = true;
            }

            var overallBestSectors = new Dictionary<string, CompetitorLapSector>();
            // Works per sector key across all competitors. Each competitor's best sector is
            // flagged as a personal best, and the fastest per key is flagged as the overall best.
            foreach (var cbs in sectorsByCompetitor.SelectMany(cbs => cbs.Value))
            {
                // Every entry in sectorsByCompetitor is already a competitor's best for that key,
                // so each is flagged before the comparison across competitors.
                cbs.Value.IsPBestSector = true;
                if (overallBestSectors.ContainsKey(cbs.Key))
                {
                    var existing = overallBestSectors[cbs.Key].SectorTime;
                    // An equal time keeps the earlier holder, so on a tie only one sector is
                    // flagged as the overall best, chosen by the order the dictionaries yield
                    // them.
                    if (existing <= cbs.Value.SectorTime)
                    {
                        continue;
                    }
                }

                overallBestSectors[cbs.Key] = cbs.Value;
            }

            // Flags are set only after all comparisons, so a holder that was replaced during the
            // loop is never flagged.
            foreach (var obs in overallBestSectors)
            {
                obs.Value.IsBestSector = true;
            }

            // Groups of the same class collapse into one ResultClass, so a class listed in two
            // groups appears once.
            var classes = s.Groups.GroupBy(x => x.RaceClass)
                .Select(x => new ResultClass { Id = x.Key.Id, Code = x.Key.Code, Name = x.Key.Name }).ToArray();
            // When the session has any non-kart entries, kart entries are left out. If every entry
            // is a kart, they are all kept.
            var competitors = s.ActiveRaceCompetitors.Any(c => !c.IsKart) ? s.ActiveRaceCompetitors.Where(c => !c.IsKart).ToArray() : s.ActiveRaceCompetitors;
            // Class grid positions come from the same filtered competitor list used for the
            // session entries and results.
            var classGridPositions = new GridPositionsByClass(competitors);

            // Entries are the filtered active competitors, followed, when the session is
            // published, by confirmed results that have no race competitor. Those extra entries
            // use the negated transponder number as their event competitor Id and for their lap
            // lookup, e.g. transponder 1234 gives -1234. GridPosition is sent one above the stored
            // value, e.g. a stored 0 goes out as 1. The kart number replaces the competitor number
            // only under the transponder map and only when set. A null IsCancelled counts as not
            // cancelled. Drivers are joined with a slash, e.g. A and B give A/B.
            var output = new ResultSession
            {
                TimingId = s.Id,
                SessionUuid = s.TimingUuid,
                Status = ShouldPublish(provisional, s.Status) ? s.Status.ToString() : RaceStatus.Unknown.ToString(),
                Number = s.Number,
                Name = s.FullName,
                TrackName = s.Track.Name,
                TrackLength = s.Track.Length,
                CircuitMap = s.Track.CircuitMap,
                Comment = s.Comment,
                Classes = classes,
                SplitGrid = s.SplitGridByClass,
                SeparateResultByClass = s.SeparateResultByClass,
                Penalties = ShouldPublish(provisional, s.Status) ? s.Penalties.Select(p => new CompetitorPenalty { TimingEventCompetitorId = p.Competitor.EventCompetitorId.ToString(), Penalty = p.FormattedPenalty, Comment = p.Comment, TimingPenaltyId = p.Id }) : Array.Empty<CompetitorPenalty>(),
                Notifications = notifications.Where(n => n.Session.Id == s.Id && n.RaceCompetitor != null && (!n.IsCancelled.GetValueOrDefault())).Select(n => new CompetitorNotification
                {
                    TimingEventCompetitorId = n.RaceCompetitor!.EventCompetitorId.ToString(),
                    NotificationType = n.NotificationType,
                    RequestedTime = n.RequestedTime.ToUtcTime(),
                    DisplayEndTime = n.DisplayEndTime.ToUtcTime(),
                    NotificationMessage = n.NotificationMessage
                }).ToList(),
                ScheduledStartTime = s.ScheduledStartTime.ToUtcTime(),
                LocalScheduledStartTime = s.ScheduledStartTime.ToLocal(),
                StartTime = s.RaceStartTime.ToUtcTime(),
                LocalStartTime = s.RaceStartTime.ToLocal(),
                SessionType = s.SessionType.Name,
                SessionTypeId = s.SessionType.Id,
                Competitors = competitors.Select(rc => new ResultSessionCompetitor
                {
                    Number = s.UseTransponderMap() && !string.IsNullOrWhiteSpace(rc.KartNumber) ? rc.KartNumber : rc.CompetitorNumber,
                    Name = FormatName(rc.CompetitorName, rc.ResultsNickname),
                    HideName = rc?.EventCompetitor?.Competitor?.HideOnResults ?? false,
                    ClassCode = rc!.RaceClassCode,
                    SubClassCode = rc.SubClass,
                    IsNovice = rc.IsNovice ? true : null,
                    RaceCompetitorId = rc.Id,
                    TimingEventCompetitorId = rc.EventCompetitorId.ToString(),
                    TimingCompetitorId = rc.EventCompetitor?.Competitor.Id.ToString(),
                    PrivenexCustomerId = rc.EventCompetitor?.Competitor?.ExternalId ?? "",
                    BookingId = rc.EventCompetitor?.Competitor.ExternalId,
                    PrivenexGlobalId = rc.EventCompetitor?.Competitor.GlobalPrivenexId,
                    ThirdPartyId = rc.EventCompetitor?.Competitor.ThirdPartyId,
                    Chassis = rc.EventCompetitor?.Chassis,
                    Engine = rc.EventCompetitor?.Engine,
                    CountryCode = rc.EventCompetitor?.Competitor.CountryCode,
                    TeamName = rc.EventCompetitor?.TeamName,
                    ExternalTeamId = rc.EventCompetitor?.ExternalTeamId,
                    LicenceNumber = rc.EventCompetitor?.Competitor?.LicenseNumber,
                    IsClubMember = rc.IsMember,
                    GridPosition = rc.GridPosition + 1,
                    ClassGridPosition = (int?)classGridPositions.PositionFor(rc.RaceClassId, rc.Id),
                    GridQualification = rc.Qualification,
                    TeamDriverName = string.Join("/", rc.Drivers ?? Enumerable.Empty<string>()),
                    NumberOfPitStops = 0,
                    NumberBackgroundColour = rc.GetNumberPlateColour(),
                    NumberForegroundColour = rc.GetNumberPlateTextColour(),
                    Laps = ShouldPublish(provisional, s.Status) ? GetLaps(rc.Id, lapsByCompetitor) : Array.Empty<CompetitorLapDto>()
                }).Concat(ShouldPublish(provisional, s.Status) ? (s.ConfirmedResults ?? Enumerable.Empty<ConfirmedResult>()).Where(cr => cr != null && cr.RaceCompetitor == null).Select(rc => new ResultSessionCompetitor
                {
                    Number = rc.Number,
                    Name = FormatName(rc.Name, rc.ResultsNickname),
                    HideName = rc?.RaceCompetitor?.EventCompetitor?.Competitor?.HideOnResults ?? false,
                    ClassCode = rc.ClassCode,
                    SubClassCode = rc.RaceCompetitor == null? "" : rc.RaceCompetitor.EventCompetitor?.Competitor.SubClass,
                    IsNovice = rc.RaceCompetitor != null && rc.RaceCompetitor.IsNovice ? true : null,
                    TimingEventCompetitorId = (rc.RaceCompetitor?.EventCompetitorId ?? rc.Transponder * -1).ToString(),
                    TimingCompetitorId = rc.RaceCompetitor?.EventCompetitor?.Competitor?.Id.ToString(),
                    PrivenexCustomerId = rc.RaceCompetitor?.EventCompetitor?.Competitor?.ExternalId ?? "",
                    RaceCompetitorId = rc.RaceCompetitorId,
                    BookingId = rc.RaceCompetitor?.EventCompetitor?.Competitor.ExternalId,
                    PrivenexGlobalId = rc.RaceCompetitor?.EventCompetitor?.Competitor.GlobalPrivenexId,
                    ThirdPartyId = rc.RaceCompetitor?.EventCompetitor?.Competitor.ThirdPartyId,
                    Chassis = rc.RaceCompetitor?.EventCompetitor?.Chassis,
                    Engine = rc.RaceCompetitor?.EventCompetitor?.Engine,
                    CountryCode = rc.RaceCompetitor?.EventCompetitor?.Competitor.CountryCode,
                    TeamName = rc.RaceCompetitor?.EventCompetitor?.TeamName,
                    ExternalTeamId = rc.RaceCompetitor?.EventCompetitor?.ExternalTeamId,
                    LicenceNumber = rc.RaceCompetitor?.EventCompetitor?.Competitor?.LicenseNumber,
                    IsClubMember = rc.RaceCompetitor != null && rc.RaceCompetitor.IsMember, 
                    GridPosition = rc.RaceCompetitor?.GridPosition + 1,
                    ClassGridPosition = (int?)classGridPositions.PositionFor(rc.RaceClassId, rc.RaceCompetitorId),
                    GridQualification = rc.RaceCompetitor?.Qualification,
                    TeamDriverName = rc.TeamDriver,
                    NumberOfPitStops = rc.NumberOfStops,
                    NumberBackgroundColour = rc.NumberBgColour,
                    NumberForegroundColour = rc.NumberFgColour,
                    Laps = ShouldPublish(provisional, s.Status) ? GetLaps(rc.RaceCompetitor?.Id ?? (rc.Transponder * -1), lapsByCompetitor) : Array.Empty<CompetitorLapDto>()
                }) : Array.Empty<ResultSessionCompetitor>()),
                Results = ShouldPublish(provisional, s.Status) ? BuildSessionResult(s, s.ConfirmedResults, lapsByCompetitor, classGridPositions) : Array.Empty<Core.ResultsIntegration.SessionResult>().ToArray(),
                TimeResultsLastIssued = s.GetLastIssuedDate(),
                ResultsVersion = s.ResultVersion,
                GridLastGenerated = s.GridLastGenerated,
                GridVersion = s.GridVersion,
                ShowVersion = isOwnerDriver
            };

            // Weather fields are set only when the weather is known. A missing temperature or an
            // unknown track condition leaves that one field unset, while the weather itself is
            // still sent.
            if (s.WeatherStatus != null && s.WeatherStatus.Weather != Weather.Unknown)
            {
                output.Weather = s.WeatherStatus.Weather.Description();
                if (s.WeatherStatus.Temperature.HasValue)
                {
                    output.Temperature = s.WeatherStatus.Temperature;
                }

                if (s.WeatherStatus.TrackCondition != TrackCondition.Unknown)
                {
                    output.TrackCondition = s.WeatherStatus.TrackCondition.Description();
                }
            }

            // A null list means no result has set that best yet. Each list holds every result tied
            // on the current best.
            List<Core.ResultsIntegration.SessionResult> fastestTimeResults = null;
            List<Core.ResultsIntegration.SessionResult> sector1BestResults = null;
            List<Core.ResultsIntegration.SessionResult> sector2BestResults = null;
            List<Core.ResultsIntegration.SessionResult> sector3BestResults = null;

            // Only results with at least one lap take part. Ties on a time are all kept and all
            // flagged.
            foreach (var rr in output.Results.Where(x => x.NumberOfLaps > 0))
            {
                // The first result always seeds the fastest list, even if its time is 5 seconds or
                // less. After that, a result replaces the list only if it is over 5 seconds and
                // strictly faster.
                if (fastestTimeResults == null || (rr.BestLapTime > new TimeStamp(5d) && rr.BestLapTime < fastestTimeResults.First().BestLapTime))
                {
                    // A strictly faster time starts a new list and drops any earlier ties.
                    fastestTimeResults = new List<Core.ResultsIntegration.SessionResult> { rr };
                }
                else if (rr.BestLapTime == fastestTimeResults.First().BestLapTime)
                {
                    fastestTimeResults.Add(rr);
                }

                // A result with no time for a sector is skipped for that sector only. Example:
                // sector 1 times of 30.1, 29.8 and 29.8 leave a list holding the two 29.8 results.
                if (rr.BestSector1 != null && (sector1BestResults == null || rr.BestSector1 < sector1BestResults.First().BestSector1))
                {
                    sector1BestResults = new List<Core.ResultsIntegration.SessionResult> { rr };
                }
                else if (rr.BestSector1 != null && rr.BestSector1 == sector1BestResults.First().BestSector1)
                {
                    sector1BestResults.Add(rr);
                }

                if (rr.BestSector2 != null && (sector2BestResults == null || rr.BestSector2 < sector2BestResults.First().BestSector2))
                {
                    sector2BestResults = new List<Core.ResultsIntegration.SessionResult> { rr };
                }
                else if (rr.BestSector2 != null && rr.BestSector2 == sector2BestResults.First().BestSector2)
                {
                    sector2BestResults.Add(rr);
                }

                if (rr.BestSector3 != null && (sector3BestResults == null || rr.BestSector3 < sector3BestResults.First().BestSector3))
                {
                    sector3BestResults = new List<Core.ResultsIntegration.SessionResult> { rr };
                }
                else if (rr.BestSector3 != null && rr.BestSector3 == sector3BestResults.First().BestSector3)
                {
                    sector3BestResults.Add(rr);
                }
            }

            // BestTimes gets one entry per tied holder for each type, in the order lap, s1, s2, s3
            // and then ultimate, and each matching result is flagged.
            var bestTimes = new List<BestTime>();
            if (fastestTimeResults != null)
            {
                foreach (var x in fastestTimeResults)
                {
                    x.IsBestLapOfRace = true;
                    bestTimes.Add(new BestTime { Type = "lap", Lap = x.BestLapNumber, Time = x.BestLapTime, TimingEventCompetitorId = x.TimingEventCompetitorId });
                }
            }

            if (sector1BestResults != null)
            {
                foreach (var x in sector1BestResults)
                {
                    x.IsBestSector1 = true;
                    bestTimes.Add(new BestTime { Type = "s1", Lap = x.BestSector1Lap, Time = x.BestSector1, TimingEventCompetitorId = x.TimingEventCompetitorId });
                }
            }

            if (sector2BestResults != null)
            {
                foreach (var x in sector2BestResults)
                {
                    x.IsBestSector2 = true;
                    bestTimes.Add(new BestTime { Type = "s2", Lap = x.BestSector2Lap, Time = x.BestSector2, TimingEventCompetitorId = x.TimingEventCompetitorId });
                }
            }

            if (sector3BestResults != null)
            {
                foreach (var x in sector3BestResults)
                {
                    x.IsBestSector3 = true;
                    bestTimes.Add(new BestTime { Type = "s3", Lap = x.BestSector3Lap, Time = x.BestSector3, TimingEventCompetitorId = x.TimingEventCompetitorId });
                }
            }

            var numberOfSectors = 0;
            // The ultimate lap is only built when sector 1 and at least one other sector have a
            // best. Example: 30.1 + 40.2 + 25.0 = 95.3, with NumberOfSectors 3. If it is not
            // built, NumberOfSectors stays unset.
            if(sector1BestResults != null && (sector2BestResults != null || sector3BestResults != null))
            {
                // Every holder in a list has the same time, so the first one in each list gives
                // the ultimate total. Sector 3 can be added without sector 2, which gives
                // NumberOfSectors 2.
                TimeStamp? ultimateTime = sector1BestResults.First().BestSector1;
                numberOfSectors++;
                if (sector2BestResults != null)
                {
                    ultimateTime = ultimateTime + sector2BestResults.First().BestSector2;
                    numberOfSectors++;
                }

                if (sector3BestResults != null)
                {
                    ultimateTime = ultimateTime + sector3BestResults.First().BestSector3 ;
                    numberOfSectors++;
                }

                bestTimes.Add(new BestTime { Type = "ultimate", Time = ultimateTime });
            }

            output.BestTimes = bestTimes;
            if(numberOfSectors > 0)
            {
                output.NumberOfSectors = numberOfSectors;
            }

            // The session's maximum precision is sent as an integer count of decimal places.
            output.DecimalPlaces = (int)s.MaxPrecision;
            // ShowTyres is true when any result has a tyre array, even an empty one. GetTyreTypes
            // returns null only for results with no race competitor or no laps.
            output.ShowTyres = output.Results.Any(x => x.TyreTypes != null);

            return output;
        }

        /// <summary>
        /// Works through the confirmed results in overall Position order, skips null entries, and
        /// keeps running state for each class keyed by RaceClassId. A null confirmedResults gives
        /// an empty array.
        /// </summary>
        private static Core.ResultsIntegration.SessionResult[] BuildSessionResult(Session s, IList<ConfirmedResult> confirmedResults, Dictionary<int, List<CompetitorLapDto>> lapsByCompetitor, GridPositionsByClass classGridPositions)
        {
            if (confirmedResults == null)
            {
                return Array.Empty<Core.ResultsIntegration.SessionResult>();
            }

            var output = new List<Core.ResultsIntegration.SessionResult>();
            var posByClass = new Dictionary<int, int>();
            var classLeaderByClass = new Dictionary<int, ConfirmedResult>();
            var classPreviousByClass = new Dictionary<int, ConfirmedResult>();
            // Class positions are counted in overall position order. A competitor's gaps are
            // measured to the first result in the class and to the class result just ahead. The
            // first result in a class is compared with itself.
            foreach (var cr in confirmedResults.Where(cr => cr != null).OrderBy(cr => cr.Position))
            {
                // Example: overall positions 1, 2 and 3 in classes A, B and A give class positions
                // 1, 1 and 2.
                var classPosition = posByClass.TryGetValue(cr.RaceClassId, out var previousPos) ? previousPos + 1 : 1;
                var classLeader = classLeaderByClass.TryGetValue(cr.RaceClassId, out var leader) ? leader : null;
                var classPrevious = classPreviousByClass.TryGetValue(cr.RaceClassId, out var previousRes) ? previousRes : null;

                // The first result in a class passes itself as both leader and previous, so its
                // class gaps are formatted against itself.
                var sessionResult = CreateSessionResult(s, cr, classLeader ?? cr, classPrevious ?? cr, lapsByCompetitor, classGridPositions, classPosition);
                output.Add(sessionResult);
                posByClass[cr.RaceClassId] = classPosition;
                // The leader is set only once per class, so it stays the first result seen in that
                // class.
                if (classLeader == null)
                {
                    classLeaderByClass[cr.RaceClassId] = cr;
                }
                // Updated after building, so the next result in this class is compared with this
                // one.
                classPreviousByClass[cr.RaceClassId] = cr;
            }

            return output.ToArray();
        }

        /// <summary>
        /// Maps a class Id to a map of race competitor Id to the 1-based grid position within that
        /// class. It is built once per session from the filtered entries and is used by both the
        /// entry list and CreateSessionResult.
        /// </summary>
        private class GridPositionsByClass
        {
            /// <summary>
            /// Replaced in the constructor by the built map.
            /// </summary>
            private Dictionary<int, Dictionary<int, short>> _gridPositionMap = new();

            public GridPositionsByClass(IList<RaceCompetitor> competitors)
            {
                _gridPositionMap = BuildMap(competitors);
            }

            private static Dictionary<int, Dictionary<int, short>> BuildMap(IList<RaceCompetitor> competitors)
            {
                var map = new Dictionary<int, Dictionary<int, short>>();
                // Race competitor Ids must be unique within a class, because ToDictionary throws
                // ArgumentException on a duplicate key. Equal grid positions keep the input order,
                // since OrderBy is stable.
                foreach (var grouped in competitors.GroupBy(c => c.RaceClassId))
                {
                    // Class grid positions are 1-based, ranking within each class by overall grid
                    // position. Example: class grid slots 2, 5 and 9 give 1, 2 and 3.
                    map[grouped.Key] = grouped.OrderBy(c => c.GridPosition).Select((c, ix) => new {ix, c.Id}).ToDictionary(x => x.Id, x => (short)(x.ix + 1));
                }

                return map;
            }
            
            /// <summary>
            /// Returns null when the class or the competitor is not in the map.
            /// </summary>
            public short? PositionFor(int raceClassId, int raceCompetitorId)
            {
                if (_gridPositionMap.TryGetValue(raceClassId, out var classMap))
                {
                    return !classMap.TryGetValue(raceCompetitorId, out var pos) ? null : pos;
                }

                return null;
            }
        }

        /// <summary>
        /// Pairs each merge result with its sub-class, or with an empty string when the merge is
        /// not split by sub-class, and with its round breakdown. Rows are sorted by that sub-class
        /// and then by position. Under the transponder map the number is sent empty. A merge
        /// grouped by team sends the competitor name as the team name and no external team Id.
        /// </summary>
        private ResultMerge? CreateResultMerge(Merge m, bool useTxMap)
        {
            var mappedResults = m.Results.Select(r =>
                new
                {
                    Result = r,
                    SubCls = m.SplitResultsBySubClass ? r.EventCompetitor.Competitor.SubClass : string.Empty,
                    Breakdown = m.MergeType.BuildBreakdown(r, m.BreakdownOption)
                }).ToList();

            // The longest breakdown sets the number of round columns. Shorter breakdowns are
            // padded with empty strings so every row has the same width.
            var maxRounds = mappedResults.Where(x => x.Breakdown.Length > 0).OrderByDescending(x => x.Breakdown.Length).Select(x => x.Breakdown.Length).FirstOrDefault();
            
            // Padding example: breakdowns of 3, 5 and 0 items give five buckets, S1 to S5, and the
            // 3-item row gets two empty strings. With no breakdown at all, maxRounds is 0 and no
            // buckets or breakdown items are sent. LastSessionId is the latest scheduled
            // qualifying session, with the highest number winning a tie, or 0 when there is none.
            // Each non-blank comment is sent as the competitor name, a dash, then the comment.
            return new ResultMerge
            {
                TimingId = m.Id,
                Status = m.Status.ToString(),
                Classes = m.Results.Where(r => r.EventCompetitor != null).GroupBy(r => r.EventCompetitor.RaceClass)
                    .Select(x => new ResultClass { Id = x.Key.Id, Code = x.Key.Code, Name = x.Key.Name }).ToArray(),
                Name = m.Name,
                SplitByClass = m.SplitResultsByClass,
                Heading = m.GetOverallHeader(),
                MergeGrouping = m.MergeOn,
                LastSessionId = m.QualifyingSessions.OrderBy(x => x.ScheduledStartTime).ThenBy(x => x.Number).Select(x => x.Id).LastOrDefault(),
                ResultBuckets = Enumerable.Range(1, maxRounds).Select(x => $"S{x}").ToArray(),
                Results = mappedResults.OrderBy(x => x.SubCls).ThenBy(x => x.Result.Position).Select(r => new Core.ResultsIntegration.MergeResult
                {
                    Position = r.Result.Position,
                    ClassPosition = r.Result.ClassPosition,
                    TimingEventCompetitorId = r.Result.EventCompetitorId.ToString(),
                    TimingCompetitorId = r.Result.EventCompetitor?.Competitor?.Id.ToString(),
                    PrivenexCustomerId = r.Result.EventCompetitor?.Competitor?.ExternalId ?? "",
                    PrivenexGlobalId = r.Result.EventCompetitor?.Competitor?.GlobalPrivenexId,
                    ThirdPartyId = r.Result.EventCompetitor?.Competitor?.ThirdPartyId,
                    ClassCode = r.Result.CompetitorClassCode,
                    SubClass = r.Result.CompetitorSubClass,
                    Number = useTxMap ? "" : r.Result.CompetitorNumber,
                    Name = FormatName(r.Result.CompetitorName, r.Result.ResultsNickname),
                    TeamName = m.MergeOn == MergeGrouping.Team ? r.Result.CompetitorName : r.Result.EventCompetitor?.TeamName,
                    ExternalTeamId = m.MergeOn == MergeGrouping.Team ? null : r.Result.EventCompetitor?.ExternalTeamId,
                    HideName = r.Result?.EventCompetitor?.Competitor?.HideOnResults ?? false,
                    OverallResult = r.Result.OverallResult,
                    Tiebreak = r.Result.TiebreakText,
                    HeatPoints = r.Result.HeatPoints,
                    ChampPoints = r.Result.ChampPoints,
                    GroupCode = r.Result.Group,
                    GroupPositionCode = r.Result.GroupPositionCode,
                    NumberBackgroundColour = r.Result.EventCompetitor?.GetNumberPlateColour(),
                    NumberForegroundColour = r.Result.EventCompetitor?.GetNumberPlateTextColour(),
                    Breakdown = Enumerable.Range(0, maxRounds).Select(i => r.Breakdown.Length > i ? r.Breakdown[i] : "").ToArray()
                }).ToList(),
                Comments = mappedResults.Where(mr => !string.IsNullOrWhiteSpace(mr.Result.Comment)).Select(mr => $"{mr.Result.CompetitorName} - {mr.Result.Comment}").ToArray()
            };
        }
        
        /// <summary>
        /// Any other tyre type also maps to null.
        /// </summary>
        private static string? MapTyreType(TyreType? tyreType)
        {
            if (tyreType == null)
                return null;
            
            // Only Option, Prime and Wet have letter codes here.
            switch (tyreType)
            {
                case TyreType.Option:
                    return "O";
                case TyreType.Prime:
                    return "P";
                case TyreType.Wet:
                    return "W";
            }

            return null;
        }

        /// <summary>
        /// Computes one result row. Example: grid 8 and position 3 give a GridGainLoss of 5; class
        /// grid 4 and class position 2 give a ClassGridGainLoss of 2. The session type formats the
        /// class gaps against the class leader and against classNext, which BuildSessionResult
        /// passes as the class result just ahead.
        /// </summary>
        private static Core.ResultsIntegration.SessionResult CreateSessionResult(Session s, ConfirmedResult cr, ConfirmedResult classLeader, ConfirmedResult classNext, Dictionary<int, List<CompetitorLapDto>> lapsByCompetitor, GridPositionsByClass classGridPositions, int classPos)
        {
            // A competitor with no class grid position counts as 0, so the class gain or loss
            // becomes negative of the class position.
            var prevClassGridPos = classGridPositions.PositionFor(cr.RaceClassId, cr.RaceCompetitorId) ?? 0;
            var output = new Core.ResultsIntegration.SessionResult
            {
                Position = cr.Position,
                FormattedPosition = cr.FormattedPosition,
                ClassPosition = classPos,
                FormattedClassPosition = cr.FormatPosition(classPos, p => p.ToString()),
                TimingEventCompetitorId = cr.EventCompetitorId.ToString(),
                RaceTime = cr.RaceTime,
                NumberOfLaps = cr.Laps,
                Starter = cr.Starter,
                Finisher = cr.Finisher,
                AverageSpeed = cr.AverageRaceSpeed,
                BestLapTime = cr.BestLapTime,
                BestLapNumber = cr.BestLapNumber,
                BestLapAverageSpeed = cr.BestLapAvSpeed,
                BestSector1 = cr.Sector1Time,
                BestSector1Lap = cr.BestSector1Lap,
                BestSector2 = cr.Sector2Time,
                BestSector2Lap = cr.BestSector2Lap,
                BestSector3 = cr.Sector3Time,
                BestSector3Lap = cr.BestSector3Lap,
                GridPosition = cr.GridPosition,
                GridGainLoss = cr.GridPosition - cr.Position,
                ClassGridPosition = prevClassGridPos,
                ClassGridGainLoss = prevClassGridPos - classPos,
                ChampPoints = cr.ChampPoints,
                GridPoints = cr.HeatPoints,
                BehindLeader = cr.Gap,
                BehindNext = cr.Split,
                ClassGapToLeader = s.SessionType.FormatGap(classLeader, cr, s.MaxPrecision),
                ClassGapToNext = s.SessionType.FormatGap(classNext, cr, s.MaxPrecision),
                TyreTypes = GetTyreTypes(cr, lapsByCompetitor),
                NumberOfPitStops = cr.NumberOfStops
            };
            // A result with no race competitor cannot be matched to a penalty, so its HasPenalty
            // keeps its default.
            if (cr.RaceCompetitor != null)
            {
                // Penalties are matched by race competitor Id across all of the session's
                // penalties.
                var penalties = s.Penalties.Where(p => p.Competitor.Id == cr.RaceCompetitor.Id).ToList();
                // HasPenalty is assigned only when at least one penalty matched; otherwise it
                // keeps its default.
                if(penalties.Any())
                    output.HasPenalty = penalties.Any();
            }

            return output;
        }
        
        /// <summary>
        /// Groups laps into consecutive runs of tyre type. A lap with no tyre type continues the
        /// current run. Laps counts all laps seen so far, not only that run's laps. Example: tyre
        /// types P, P, O give P with 2 and then O with 3.
        /// </summary>
        private static TyreInfo[]? GetTyreTypes(ConfirmedResult cr, IReadOnlyDictionary<int, List<CompetitorLapDto>> lapsByCompetitor)
        {
            // A result with no race competitor gives null rather than an array.
            if (cr.RaceCompetitor == null)
            {
                return null;
            }

            var results = new List<TyreInfo>();
            if (lapsByCompetitor.TryGetValue(cr.RaceCompetitor.Id, out var lapDetails))
            {
                // Laps before the first tyre type seen belong to no run, but lapCount still counts
                // them.
                string currentTyreType = null;
                int lapCount = 0;
                bool isBestLap = false;
                foreach (var lap in lapDetails)
                {
                    lapCount++;
                    // A run closes only when the tyre type changes, with the laps counted before
                    // this one. The new type is recorded after the previous run is written.
                    if (lap.TyreType != null && lap.TyreType != currentTyreType)
                    {
                        // No run is written for the laps before the first tyre type.
                        if(currentTyreType != null)
                        {
                            results.Add(new TyreInfo
                            {
                                TyreType = currentTyreType,
                                Laps = lapCount - 1,
                                IsBestLap = isBestLap
                            });
                        }
                    
                        currentTyreType = lap.TyreType;
                        isBestLap = false;
                    }

                    // The run is flagged if any of its laps was the competitor's personal best.
                    isBestLap = isBestLap || (lap.IsPBestLap ?? false);
                }

                // The last run always closes with the total lap count. If no lap had a tyre type,
                // the result is an empty array, not null.
                if (currentTyreType != null)
                {
                    results.Add(new TyreInfo
                    {
                        TyreType = currentTyreType,
                        Laps = lapCount,
                        IsBestLap = isBestLap
                    });
                }

                return results.ToArray();
            }

            return null;
        }

        /// <summary>
        /// Null when the competitor has no complete laps in this session, which happens when the
        /// competitor has no key in the dictionary.
        /// </summary>
        private static IEnumerable<CompetitorLapDto>? GetLaps(int raceCompetitorId, IDictionary<int, List<CompetitorLapDto>> passingsByCompetitor) => passingsByCompetitor.TryGetValue(raceCompetitorId, out var laps) ? laps : null;

        /// <summary>
        /// A non-blank nickname always takes the place of the name.
        /// </summary>
        private static string? FormatName(string? name, string? nickname) => !string.IsNullOrWhiteSpace(nickname) ? nickname : name;
    }
}
