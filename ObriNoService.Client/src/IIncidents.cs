/*
 * Declares incident calls that find unapplied incidents for a whole event or for one session and
 * add penalties to a session. Three observable streams report decision changes and the incident
 * management link connecting or disconnecting.
 */
namespace ObriNoService.Client
{
    using System;
    using System.Threading.Tasks;

    using ObriNoService.Contracts.Command.Incidents;
    using ObriNoService.Contracts.Notification.Incidents;
    using ObriNoService.Utils;

    public interface IIncidents
    {
        IObservable<IncidentDecisionsChanged> IncidentDecisionsChanged { get; }
        IObservable<IncidentManagementConnected> IncidentManagementConnected { get; }
        IObservable<IncidentManagementDisconnected> IncidentManagementDisconnected { get; }

        [WebSocketClientMethod]
        Task<FindUnappliedIncidentsArgs.Response> FindUnappliedIncidents(int eventId);

        [WebSocketClientMethod]
        Task<FindUnappliedIncidentsForSessionArgs.Response> FindUnappliedIncidentsForSession(int sessionId);

        [WebSocketClientMethod]
        Task<AddIncidentPenaltiesArgs.Response> AddIncidentPenalties(int sessionId, IncidentPenalty[] penalties);
    }
}
