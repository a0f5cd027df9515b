/*
 * Returns the incident decisions for one session that still need action in timing: live ones not
 * yet applied, and archived ones still holding a penalty, never NoPenalty ones. The command class
 * ties the args contract to the implementation. Execute runs one query, projects each decision
 * into a DTO, and wraps the array in a success response. Unlike the event-wide search, there is no
 * event lookup or event-source check, so an unknown session id gives an empty array rather than an
 * exception.
 */
using System.Linq;
using ObriNo.Core.Enums;
using ObriNoService.Contracts.Command.Incidents;
using ObriNoService.Contracts.Dto.Incidents;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Incidents;

namespace ObriNoService.Command.Incidents
{
    public class FindUnappliedIncidentsForSession : CommandBase<FindUnappliedIncidentsForSessionArgs, FindUnappliedIncidentsForSessionArgs.Response, FindUnappliedIncidentsForSessionImpl>
    {
        /// <summary>
        /// The command's name comes from the Command constant on the args contract.
        /// </summary>
        public override string Name => FindUnappliedIncidentsForSessionArgs.Command;
    }

    /// <summary>
    /// Same selection rules as the event-wide search, limited to one session and done with a
    /// read-only session without registering for changes.
    /// </summary>
    public class FindUnappliedIncidentsForSessionImpl : CommandImplBase<FindUnappliedIncidentsForSessionArgs, FindUnappliedIncidentsForSessionArgs.Response>
    {
        /// <summary>
        /// Only reads are done here, so nothing this command does can change stored decisions.
        /// </summary>
        private readonly IReadOnlySession _nhSession;

        public FindUnappliedIncidentsForSessionImpl(
            IReadOnlySession nhSession)
        {
            _nhSession = nhSession;
        }

        public override FindUnappliedIncidentsForSessionArgs.Response Execute(FindUnappliedIncidentsForSessionArgs args)
        {
            // Example: a live decision whose TimeAppliedInTimingUtc is set is left out, but once
            // archived with a Penalty still set it is listed again; a NoPenalty decision stays out
            // in either state.
            var allSessionIncidents = _nhSession.Query<IncidentDecision>()
                .Where(d =>
                    d.Session.Id == args.SessionId && (
                        (
                            d.Archived == false &&
                            d.TimeAppliedInTimingUtc == null
                        )
                        || (
                            d.Archived == true &&
                            d.Penalty != null))
                        && d.PenaltyType != IncidentPenaltyType.NoPenalty
                )
                .Select(d => new UnappliedIncidentDto
                {
                    IncidentDecisionId = d.Id,
                    EventId = d.Event.Id,
                    EventName = d.Event.Name,
                    SessionId = d.Session.Id,
                    SessionName = d.Session.Name,
                    RaceEventCompetitorId = d.RaceCompetitor.Id,
                    CompetitorNumber = d.RaceCompetitor.EventCompetitor.Competitor.Number,
                    CompetitorName = d.RaceCompetitor.EventCompetitor.Competitor.Name,
                    PenaltyType = d.PenaltyType,
                    PenaltyValue = d.PenaltyValue,
                    Regulation = d.Regulation,
                    Reason = d.Reason,
                    DecisionMadeDateTimeUtc = d.DecisionTimeUtc,
                    Archived = d.Archived,
                })
                .ToArray();

            // Filters again in memory on the session id already used by the query, so the result
            // matches the query output.
            var incidents = allSessionIncidents
                .Where(d => d.SessionId == args.SessionId)
                .ToArray();

            // An empty array, not null, is returned when nothing matches.
            return Success(new FindUnappliedIncidentsForSessionArgs.Response
            {
                UnappliedIncidents = incidents
            });
        }
    }
}
