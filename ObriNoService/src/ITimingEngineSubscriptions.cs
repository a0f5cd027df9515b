using System.Collections.Generic;
using SuperSocket.WebSocket;
using Session = RaceManagement.Core.Model.Session;

namespace ObriNoService
{
    /// <summary>
    /// Relays the timing engine's changes to the connected clients and resends the current
    /// timing state to one client on request.
    /// </summary>
    public interface ITimingEngineSubscriptions
    {
        Session CurrentSession { get; }

        void SetTimingServer(TimingServer server);

        void NotifyLoops(WebSocketSession session);

        void NotifyDisplays(WebSocketSession session);

        void NotifyCurrentSession(WebSocketSession session, List<int> kartClasses, bool hasPitStops);

        void NotifyTimingState(WebSocketSession session);

        void NotifySessionResult(WebSocketSession session);

        void NotifyRemainingDuration(WebSocketSession session);

        void NotifyArriveAndDriveSettings(WebSocketSession session);

        void NotifyFlagPointsChanged(WebSocketSession session);

        void NotifySessionTimingConfig(WebSocketSession session);
    }
}
