/*
 * Tracks the single web socket session that acts as the timing simulator and relays its connect,
 * disconnect and passings to the timing engine. Connect must come first, because passings from any
 * other session throw. The app server's session-closed event detaches the simulator automatically
 * when that client goes away.
 */
using ObriNo.Core.Model;
using RaceManagement.Timing.Engine;
using SuperSocket.SocketBase;
using SuperSocket.WebSocket;
using System;

namespace ObriNoService.Command.Decoder
{
    public class SimulatorHandler : ISimulatorHandler
    {
        private readonly ITimingEngine _timingEngine;
        /// <summary>
        /// Null while no simulator is attached. Because every call shares it, only one client can
        /// simulate at a time.
        /// </summary>
        private WebSocketSession _clientSession;

        public SimulatorHandler(ITimingEngine timingEngine)
        {
            _timingEngine = timingEngine;
        }

        public void Connect(WebSocketSession clientSession)
        {
            // A stored session that is no longer connected does not block a new client; the new
            // client replaces it.
            if (_clientSession != null && _clientSession.Connected)
            {
                throw new Exception($"A simulator is already connected [{_clientSession.RemoteEndPoint.Address}]");
            }

            _timingEngine.ConnectSimulator();
            _clientSession = clientSession;
            
            // The handler subscribes on each successful connect and unsubscribes in Disconnect.
            _clientSession.AppServer.SessionClosed += AppServer_SessionClosed;
        }

        public void Disconnect(WebSocketSession clientSession)
        {
            // Calls for any other session are ignored, so a stray disconnect cannot detach the
            // current simulator.
            if (_clientSession == clientSession)
            {
                _clientSession.AppServer.SessionClosed -= AppServer_SessionClosed;

                _clientSession = null;
                _timingEngine.DisconnectSimulator();
            }
        }

        public void SimulatePassing(WebSocketSession clientSession, int transponder, long timestamp)
        {
            if (_clientSession != clientSession)
            {
                // The null-conditional reads let the message be built even when no simulator is
                // attached.
                throw new Exception($"Session {clientSession.SessionID}:{clientSession.RemoteEndPoint.Address} is not the current session ({_clientSession?.SessionID}:{_clientSession?.RemoteEndPoint?.Address})");
            }

            // The raw long timestamp is wrapped as given, with no conversion.
            _timingEngine.AddSimulatedPassing(transponder, new RawTimeStamp(timestamp));
        }

        private void AppServer_SessionClosed(WebSocketSession session, CloseReason value)
        {
            if (session == _clientSession)
            {
                Disconnect(session);
            }
        }
    }
}
