/*
 * Exposes HTTP endpoints for timing sessions by forwarding each request to the injected timing
 * service client and shaping its responses. Read endpoints turn service DTOs into anonymous JSON
 * objects. Write endpoints check the response's Success flag and throw an exception carrying the
 * service's Error text when it is false. The two investigatory endpoints call the base class's
 * ClientAuthorized check before contacting the service. UpdateSession and DeleteBestLap make a
 * read call first and build their write from what it returns, and EndSession makes a second call
 * only after the first succeeds.
 */
using ObriNo.Core.Data;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using ObriNo.Web.Private.Core.Infrastructure;
using ObriNo.Web.Private.Core.Model.Domain;
using ObriNo.Web.Private.Core.Services;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Threading.Tasks;
using InvestigatoryState = ObriNo.Core.Enums.InvestigatoryState;

namespace ObriNo.Web.Private.Core.Controllers
{
    [ApiController]
    public class SessionController : ApiControllerBase
    {
        /// <summary>
        /// Request body for the investigatory state endpoint; both states are sent to the service
        /// together in one call.
        /// </summary>
        public class InvestigatoryStateArgs
        {
            public InvestigatoryState SportingState { get; set; }
            public InvestigatoryState TechnicalState { get; set; }
        }

        /// <summary>
        /// Request body for the investigatory comments endpoint; both comments are passed through
        /// as given, including null.
        /// </summary>
        public class InvestigatoryCommentsArgs
        {
            public string SportingComment { get; set; }
            public string TechnicalComment { get; set; }
        }

        /// <summary>
        /// Body for a result adjustment; nullable members reach the service as null when omitted,
        /// while the four plain bools default to false when absent from the JSON.
        /// </summary>
        public class ApplyAdjustmentArgs
        {
            public int RaceCompetitorId { get; set; }
            public short? AdjustedPosition { get; set; }
            public short? AdjustedLaps { get; set; }
            public TimeStamp? AdjustedRaceTime { get; set; }
            public TimeStamp? AdjustedBestLapTime { get; set; }
            public short? AdjustedHeatPoints { get; set; }
            public short? AdjustedChampPoints { get; set; }
            public bool MustCountHeatPoints { get; set; }
            public bool MustCountChampPoints { get; set; }
            public bool IneligibleForChampPoints { get; set; }
            public bool IneligibleForHeatPoints { get; set; }
            public bool? AdjustedStarter { get; set; }
            public bool? AdjustedFinisher { get; set; }
        }

        /// <summary>
        /// Identifies the lap to ignore; LapNumber and LapTime must both match a lap the service
        /// returns for this competitor.
        /// </summary>
        public class DeleteBestLapArgs
        {
            public int RaceCompetitorId { get; set; }
            public int LapNumber { get; set; }
            /// <summary>
            /// Compared with the lap's LapTime.LongValue, so it must be in the same units as that
            /// value.
            /// </summary>
            public long LapTime { get; set; }
        }

        /// <summary>
        /// Only these four values come from the client when a session is updated; every other
        /// setting is reloaded from the service.
        /// </summary>
        public class UpdateSessionArgs
        {
            public string Name { get; set; }
            public int SessionTypeId { get; set; }
            public DateTime ScheduledStartTime { get; set; }
            /// <summary>
            /// Passed to the service as the raw string, with no parsing in this controller.
            /// </summary>
            public string Duration { get; set; }
        }

        public class TimeSessionArgs
        {
            /// <summary>
            /// Sent as the first argument of ChangeSession, ahead of the route's session id.
            /// </summary>
            public int EventId { get; set; }
        }

        public class EndSessionArgs
        {
            public int EventId { get; set; }
            /// <summary>
            /// When true, EndSession also calls AllCompetitorsFinished once the session has ended
            /// successfully.
            /// </summary>
            public bool AllFinished { get; set; }
        }

        public class ChangeSessionDurationArgs
        {
            public string Duration { get; set; }
            public DurationDirectionInfo Direction { get; set; }
        }

        /// <summary>
        /// The only dependency the endpoints use; the other constructor arguments go only to the
        /// base class.
        /// </summary>
        private readonly ITimingServiceClient _timingServiceClient;

        public SessionController(ITimingServiceClient timingServiceClient, IAuthenticationService authenticationService, IDnsClient dnsClient, IHttpContextAccessor accessor) 
            : base(authenticationService, dnsClient, accessor)
        {
            _timingServiceClient = timingServiceClient;
        }

        [HttpGet("/sessions")]
        public async Task<IActionResult> GetSessions([FromQuery] DateTime from, [FromQuery] DateTime to)
        {
            var response = await _timingServiceClient.FindSessions(from, to);

            return Ok(new { response.Sessions });
        }

        [HttpGet("/session/{sessionId}")]
        public async Task<IActionResult> GetSession(int sessionId)
        {
            var response = await _timingServiceClient.GetSession(sessionId);

            return Ok(new { response.Session });
        }

        [HttpPut("/session/{sessionId}")]
        public async Task<IActionResult> UpdateSession(int sessionId, UpdateSessionArgs args)
        {
            // The current session is fetched so that each setting not in UpdateSessionArgs is sent
            // back with its existing value.
            var getResponse = await _timingServiceClient.GetSession(sessionId);

            // MergeId becomes 0 when the session has no QualifyingMerge, and GroupIds is rebuilt
            // from the ids of the existing groups.
            var updateResponse = await _timingServiceClient.UpdateSession(sessionId, new UpdateSessionParams
            {
                SessionName = args.Name,
                ScheduledStartTime = args.ScheduledStartTime,
                Duration = args.Duration,
                TrackId = getResponse.Session.TrackId,
                SessionTypeId = args.SessionTypeId,
                PointSchemeIds = getResponse.Session.PointsSchemeIds,
                GridsToPrint = getResponse.Session.NumGridsToPrint,
                ResultsToPrint = getResponse.Session.NumResultsToPrint,
                CompetitorResultsToPrint = getResponse.Session.NumCompetitorResultsToPrint,
                IntermediateResultInterval = getResponse.Session.IntermediateResultInterval,
                ChampRound = getResponse.Session.ChampRound,
                ChampPointSchemeIds = getResponse.Session.ChampPointsSchemeIds,
                SplitHeatPointsByClass = getResponse.Session.SplitHeatPointsByClass,
                SplitChampPointsByClass = getResponse.Session.SplitChampPointsByClass,
                GroupIds = getResponse.Session.Groups.Select(g => g.Id).ToArray(),
                PublishResults = getResponse.Session.PublishResults,
                GridTypeInfo = getResponse.Session.GridType,
                ExpectAllInGroups = getResponse.Session.ExpectAllInGroups,
                AutoAssignTx = getResponse.Session.AutoAssignTx,
                MergeId = getResponse.Session.QualifyingMerge?.Id ?? 0,
                QualifyingGroups = getResponse.Session.MergeQualifyingGroups,
                ChampionshipSessionType = getResponse.Session.ChampionshipSessionType
            });

            // The update's failure surfaces as an exception carrying the service's error text; a
            // successful update returns an empty 200.
            if (!updateResponse.Success)
            {
                throw new Exception(updateResponse.Error);
            }

            return Ok();
        }

        [HttpGet("/session/{sessionId}/competitors")]
        public async Task<IActionResult> GetSessionCompetitors(int sessionId)
        {
            var competitors = await _timingServiceClient.GetSessionCompetitors(sessionId);

            // Number is c.Number when the display mode is KartNumber and otherwise comes from
            // GetKartNumber. For example, with another mode, a blank KartNumber and assigned karts
            // numbered 12 then 7, it is 12.
            return Ok(new
            {
                Competitors = competitors.SessionCompetitors
                    .Select(c => new
                    {
                        c.RaceCompetitorId,
                        c.EventCompetitorId,
                        Number = competitors.NumberDisplayMode == NumberDisplayMode.KartNumber ? c.Number : GetKartNumber(c),
                        c.Name,
                        c.GridPosition,
                        c.Qualification,
                        c.AssignedKarts,
                        c.KartNumber,
                        c.IsKart,
                        c.NumberFgColour,
                        c.NumberBgColour,
                        c.ClassCode
                    })
            });
        }

        [HttpPost("/session/{sessionId}/competitor/{raceCompetitorId}/remove")]
        public async Task<IActionResult> RemoveCompetitorFromGrid(int sessionId, int raceCompetitorId)
        {
            var removeResponse = await _timingServiceClient.RemoveCompetitorFromGrid(sessionId, raceCompetitorId);

            // Success gives an empty 200; otherwise the service error is thrown.
            if (removeResponse.Success)
            {
                return Ok();
            }

            throw new Exception(removeResponse.Error);
        }

        [HttpGet("/session/{sessionId}/events")]
        public async Task<IActionResult> GetSessionEvents(int sessionId)
        {
            var sessionEvents = await _timingServiceClient.GetSessionEvents(sessionId);

            return Ok(new
            {
                sessionEvents.SessionEvents
            });
        }

        [HttpGet("/session/{sessionId}/grid")]
        public async Task<IActionResult> GetSessionGrid(int sessionId)
        {
            var response = await _timingServiceClient.GetSessionCompetitors(sessionId);

            // Uses the same Number rule as GetSessionCompetitors, and adds the grid type plus each
            // competitor's class grid position, alignment, class id, novice, member and sub-class
            // fields.
            return Ok(new
            {
                GridType = response.GridType,
                Competitors = response.SessionCompetitors
                    .Select(c => new
                    {
                        c.RaceCompetitorId,
                        c.EventCompetitorId,
                        Number = response.NumberDisplayMode == NumberDisplayMode.KartNumber ? c.Number : GetKartNumber(c),
                        c.Name,
                        c.GridPosition,
                        c.ClassGridPosition,
                        c.GridAlignment,
                        c.Qualification,
                        c.ClassCode,
                        c.RaceClassId,
                        c.IsNovice,
                        c.IsMember,
                        c.SubClass,
                        c.AssignedKarts,
                        c.KartNumber,
                        c.IsKart,
                        c.NumberFgColour,
                        c.NumberBgColour
                    })
            });
        }

        [HttpGet("/session/{sessionId}/result")]
        public async Task<IActionResult> GetSessionResult(int sessionId)
        {
            // An empty class filter array and false are passed, so no class filters are supplied
            // for the result.
            var response = await _timingServiceClient.GetSessionResult(sessionId, new ClassFilterInfo[0], false);

            return Ok(new
            {
                response.Result
            });
        }

        [HttpPost("/session/{sessionId}/investigatoryState")]
        public async Task<IActionResult> UpdateInvestigatoryState(int sessionId, [FromBody] InvestigatoryStateArgs args)
        {
            // ClientAuthorized receives both hold/clear claims with ClaimsMatch.Any; a false
            // result returns 401 before any service call.
            if (!ClientAuthorized(new Claim[] { Claims.HoldClearRacesCircuit, Claims.HoldClearRacesTechnical }, ClaimsMatch.Any))
            {
                return Unauthorized();
            }

            var response = await _timingServiceClient.UpdateSessionInvestigatoryState(sessionId, args.SportingState, args.TechnicalState);

            if (response.Success)
            {
                return Ok();
            }

            throw new Exception(response.Error);
        }

        [HttpPost("/session/{sessionId}/investigatoryComments")]
        public async Task<IActionResult> UpdateInvestigatoryComments(int sessionId, [FromBody] InvestigatoryCommentsArgs args)
        {
            // Same authorization check as UpdateInvestigatoryState, made before the comments are
            // sent.
            if (!ClientAuthorized(new Claim[] { Claims.HoldClearRacesCircuit, Claims.HoldClearRacesTechnical }, ClaimsMatch.Any))
            {
                return Unauthorized();
            }

            var response = await _timingServiceClient.UpdateSessionInvestigatoryComments(sessionId, args.SportingComment, args.TechnicalComment);

            if (response.Success)
            {
                return Ok();
            }

            throw new Exception(response.Error);
        }

        [HttpPost("/session/{sessionId}/resultAdjustment")]
        public async Task<IActionResult> ApplyAdjustment(int sessionId, [FromBody] ApplyAdjustmentArgs args)
        {
            // Arguments are positional, so their order must match ApplyResultAdjustment. The
            // seventh is always null and has no counterpart in ApplyAdjustmentArgs.
            var response = await _timingServiceClient.ApplyResultAdjustment(
                sessionId,
                args.RaceCompetitorId, 
                args.AdjustedPosition, 
                args.AdjustedLaps, 
                args.AdjustedRaceTime, 
                args.AdjustedBestLapTime, 
                null,
                args.AdjustedHeatPoints, 
                args.AdjustedChampPoints, 
                args.MustCountHeatPoints,
                args.MustCountChampPoints,
                args.IneligibleForChampPoints, 
                args.IneligibleForHeatPoints, 
                args.AdjustedStarter, 
                args.AdjustedFinisher);

            if (response.Success)
            {
                return Ok();
            }

            throw new Exception(response.Error);
        }

        [HttpPost("/session/{sessionId}/deleteLap")]
        public async Task<IActionResult> DeleteBestLap(int sessionId, [FromBody] DeleteBestLapArgs args)
        {
            // The request carries no passing id, so the competitor's laps are fetched to find it.
            var lapsResponse = await _timingServiceClient.GetLapsForCompetitor(sessionId, args.RaceCompetitorId);

            if (!lapsResponse.Success)
            {
                throw new Exception(lapsResponse.Error);
            }

            // Number and time are matched together, so if the stored time differs from the
            // client's value no lap is found and the request fails rather than acting on a
            // different lap.
            var lap = lapsResponse.Laps.FirstOrDefault(l => l.LapNumber == args.LapNumber && l.LapTime.LongValue == args.LapTime);

            if (lap == null)
            {
                throw new Exception("Unable to find lap to delete");
            }

            // The lap is not removed; its passing is marked LapStatus.Ignored, and a failure
            // prefixes the service error with a message.
            var response = await _timingServiceClient.UpdatePassingStatus(sessionId, args.RaceCompetitorId, lap.LapPassingId, LapStatus.Ignored);

            if (!response.Success)
            {
                throw new Exception("Unable to delete lap: " + response.Error);
            }

            return Ok();
        }

        [HttpPost("/session/{sessionId}/startTiming")]
        public async Task<IActionResult> TimeSession(int sessionId, [FromBody] TimeSessionArgs args)
        {
            // The event id comes first here, then the session id from the route.
            var response = await _timingServiceClient.ChangeSession(args.EventId, sessionId);
            if(!response.Success)
            {
                throw new Exception(response.Error);
            }

            return Ok();
        }

        [HttpPost("/session/{sessionId}/start")]
        public async Task<IActionResult> StartSession(int sessionId)
        {
            // Starts the session itself; the clock is started separately by StartRaceTimer through
            // StartClock.
            var response = await _timingServiceClient.StartSession(sessionId);
            if(!response.Success)
            {
                throw new Exception(response.Error);
            }

            return Ok();
        }

        [HttpPost("/session/{sessionId}/startTimer")]
        public async Task<IActionResult> StartRaceTimer(int sessionId)
        {
            var response = await _timingServiceClient.StartClock(sessionId);
            if (!response.Success)
            {
                throw new Exception(response.Error);
            }

            return Ok();
        }

        [HttpPost("/session/{sessionId}/restart")]
        public async Task<IActionResult> RestartSession(int sessionId)
        {
            // A restart is a false-start call with its flag set to true.
            var response = await _timingServiceClient.FalseStartSession(sessionId, true);
            if(!response.Success)
            {
                throw new Exception(response.Error);
            }

            return Ok();
        }

        [HttpPost("/session/{sessionId}/end")]
        public async Task<IActionResult> EndSession(int sessionId, [FromBody] EndSessionArgs args)
        {
            var response = await _timingServiceClient.EndSession(sessionId);
            if(!response.Success)
            {
                throw new Exception(response.Error);
            }

            // Reached only after EndSession succeeded; the response of AllCompetitorsFinished is
            // not inspected.
            if (args.AllFinished)
            {
                await _timingServiceClient.AllCompetitorsFinished(sessionId);
            }

            return Ok();
        }

        [HttpPost("/session/{sessionId}/duration")]
        public async Task<IActionResult> ChangeSessionDuration(int sessionId, [FromBody] ChangeSessionDurationArgs args)
        {
            // Duration and direction are forwarded unchanged to the service.
            var response = await _timingServiceClient.ChangeSessionDuration(sessionId, args.Duration, args.Direction);
            if(!response.Success)
            {
                throw new Exception(response.Error);
            }

            return Ok();
        }

        /// <summary>
        /// Returns KartNumber unless it is null, empty or whitespace. In that case it returns the
        /// first assigned kart's number, or null when AssignedKarts is null or empty.
        /// </summary>
        private static string GetKartNumber(SessionCompetitorInfo c)
        {
            if (string.IsNullOrWhiteSpace(c.KartNumber))
            {
                // Falling back to an empty sequence lets FirstOrDefault return null instead of
                // throwing when AssignedKarts is null.
                return (c.AssignedKarts?.Select(k => k.Number) ?? Enumerable.Empty<string>()).FirstOrDefault();
            }

            return c.KartNumber;
        }
    }
}
