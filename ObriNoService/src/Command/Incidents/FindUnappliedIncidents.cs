/*
 * Lists an event's incident decisions that still need attention in timing, as flat DTOs for a
 * client. It returns nothing for events whose booking source is not Forms. For Forms events, it
 * first registers the event with the incident-management client and then queries decisions,
 * projecting competitor, session and penalty details in the same query. A decision leaves this
 * list once AddIncidentPenalties stamps its applied time, unless it is archived with a penalty.
 */
using System;
using System.Linq;
using ObriNo.Core.Enums;
using ObriNoService.Contracts.Command.Incidents;
using ObriNoService.Contracts.Dto.Incidents;
using ObriNoService.Integrations.IncidentManagement;
using NHibernate;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Incidents;

namespace ObriNoService.Command.Incidents
{
    public class FindUnappliedIncidents : CommandBase<FindUnappliedIncidentsArgs, FindUnappliedIncidentsArgs.Response, FindUnappliedIncidentsImpl>
    {
        public override string Name => FindUnappliedIncidentsArgs.Command;
    }

    public class FindUnappliedIncidentsImpl : CommandImplBase<FindUnappliedIncidentsArgs, FindUnappliedIncidentsArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly IIncidentManagementClient _incidentManagementClient;

        public FindUnappliedIncidentsImpl(
            ISession nhSession,
            IIncidentManagementClient incidentManagementClient)
        {
            _nhSession = nhSession;
            _incidentManagementClient = incidentManagementClient;
        }

        public override FindUnappliedIncidentsArgs.Response Execute(FindUnappliedIncidentsArgs args)
        {
            var @event = _nhSession.Get<Event>(args.EventId);
            if (@event == null)
            {
                throw new Exception($"Event {args.EventId} not found");
            }
            // Non-Forms events return an empty array without contacting the incident-management
            // client or querying decisions.
            if (@event.BookingEventSource != EventSource.Forms)
            {
                return Success(new FindUnappliedIncidentsArgs.Response
                {
                    UnappliedIncidents = Array.Empty<UnappliedIncidentDto>()
                });
            }
            
            // This runs on every call for a Forms event, before the query.
            _incidentManagementClient.RegisterForIncidentChanges(args.EventId);

            // A decision is kept if it is not archived and not yet applied, or if it is archived
            // and carries a penalty. NoPenalty decisions are always excluded. For example, an
            // unarchived decision applied earlier is omitted, while an archived one whose penalty
            // was applied is still returned with Archived true. The Select becomes part of the
            // query, so the navigations are read in the same query.
            var incidents = _nhSession.Query<IncidentDecision>()
                .Where(d =>
                    d.Event.Id == args.EventId && (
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

            return Success(new FindUnappliedIncidentsArgs.Response
            {
                UnappliedIncidents = incidents
            });
        }
    }
}
