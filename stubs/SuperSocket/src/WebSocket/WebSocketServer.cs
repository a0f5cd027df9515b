// Stand-in for SuperSocket's WebSocket server (SuperSocket.WebSocket): written from the timing service's calls.
// The socket work is done by .NET's own System.Net.WebSockets over a TcpListener and an HTTP upgrade handshake.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Newtonsoft.Json;
using SuperSocket.SocketBase;
using SuperSocket.WebSocket.Protocol;
using SuperSocket.WebSocket.SubProtocol;
using NetWebSocket = System.Net.WebSockets.WebSocket;

namespace SuperSocket.WebSocket
{
    /// <summary>
    /// A WebSocket server. Each text frame a client sends reads <c>NAME body</c> or
    /// <c>NAME-token body</c>; it runs the sub command called NAME, with the token made the
    /// session's CurrentToken. Without sub protocols given, the commands are the sub command
    /// classes of the assembly of the server's own type.
    /// </summary>
    public class WebSocketServer<TWebSocketSession>
        where TWebSocketSession : WebSocketSession<TWebSocketSession>, new()
    {
        private const string HandshakeGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
        private const int MaxHandshakeLength = 16 * 1024;
        private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(5);

        private readonly List<ISubProtocol<TWebSocketSession>> _subProtocols;
        private readonly ConcurrentDictionary<string, TWebSocketSession> _sessions = new ConcurrentDictionary<string, TWebSocketSession>();
        private IPEndPoint _endPoint;
        private TcpListener _listener;

        public WebSocketServer(IEnumerable<ISubProtocol<TWebSocketSession>> subProtocols)
        {
            _subProtocols = subProtocols.ToList();
            Logger = LogManager.GetLogger(GetType());
        }

        public WebSocketServer(ISubProtocol<TWebSocketSession> subProtocol)
            : this(new[] { subProtocol })
        {
        }

        public ILog Logger { get; }

        public event SessionHandler<TWebSocketSession, CloseReason> SessionClosed;

        /// <summary>
        /// Sets the address and port to listen on; ip is an address or "Any".
        /// </summary>
        public bool Setup(string ip, int port)
        {
            IPAddress address;
            if (string.IsNullOrEmpty(ip) || string.Equals(ip, "Any", StringComparison.OrdinalIgnoreCase))
            {
                address = IPAddress.Any;
            }
            else if (!IPAddress.TryParse(ip, out address))
            {
                Logger.ErrorFormat("Invalid listen address {0}", ip);
                return false;
            }

            _endPoint = new IPEndPoint(address, port);
            return true;
        }

        /// <summary>
        /// Starts listening on the address given to Setup; false when not set up or already started.
        /// </summary>
        public virtual bool Start()
        {
            if (_endPoint == null || _listener != null)
            {
                Logger.Error(_endPoint == null ? "Server is not set up" : "Server is already started");
                return false;
            }

            if (_subProtocols.Count == 0)
            {
                _subProtocols.Add(new BasicSubProtocol<TWebSocketSession>(GetType().Assembly));
            }

            // This stub listens on plain TCP only and has no setting for TLS (wss), unlike
            // SuperSocket's server, which can be set up to use TLS.
            var listener = new TcpListener(_endPoint);
            listener.Start();
            _listener = listener;
            Logger.InfoFormat("Listening on ws://{0}/", listener.LocalEndpoint);
            _ = Task.Run(() => AcceptAsync(listener));
            return true;
        }

        /// <summary>
        /// Stops listening, closes every session (waiting a short while for them), then calls
        /// OnStopped.
        /// </summary>
        public virtual void Stop()
        {
            var listener = _listener;
            if (listener == null)
            {
                return;
            }

            _listener = null;
            listener.Stop();

            Task.WaitAll(_sessions.Values.Select(s => s.CloseAsync(CloseReason.ServerShutdown)).ToArray(), StopTimeout);
            if (!SpinWait.SpinUntil(() => _sessions.IsEmpty, StopTimeout))
            {
                foreach (var session in _sessions.Values)
                {
                    session.Abort(CloseReason.ServerShutdown);
                }

                SpinWait.SpinUntil(() => _sessions.IsEmpty, StopTimeout);
            }

            OnStopped();
        }

        protected virtual void OnStopped()
        {
        }

        public IEnumerable<TWebSocketSession> GetAllSessions()
        {
            return _sessions.Values;
        }

        public virtual object JsonDeserialize(string json, Type type)
        {
            return JsonConvert.DeserializeObject(json, type);
        }

        public virtual string JsonSerialize(object target)
        {
            return JsonConvert.SerializeObject(target);
        }

        protected virtual void OnNewSessionConnected(TWebSocketSession session)
        {
        }

        /// <summary>
        /// Decides whether a client's handshake is accepted; the base accepts every client.
        /// </summary>
        protected virtual bool ValidateHandshake(TWebSocketSession session, string origin)
        {
            return true;
        }

        protected virtual void OnSessionClosed(TWebSocketSession session, CloseReason reason)
        {
            SessionClosed?.Invoke(session, reason);
        }

        /// <summary>
        /// Runs the sub command the message names, with the message's token made the session's
        /// CurrentToken.
        /// </summary>
        protected virtual void ExecuteCommand(TWebSocketSession session, IWebSocketFragment requestInfo)
        {
            var subRequestInfo = (SubRequestInfo)requestInfo;
            foreach (var subProtocol in _subProtocols)
            {
                if (subProtocol.TryGetCommand(subRequestInfo.Key, out var command))
                {
                    session.CurrentToken = subRequestInfo.Token;
                    command.ExecuteCommand(session, subRequestInfo);
                    return;
                }
            }

            Logger.WarnFormat("Unknown command {0} from session {1}", requestInfo.Key, session.SessionID);
        }

        private async Task AcceptAsync(TcpListener listener)
        {
            while (_listener == listener)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    if (_listener == listener)
                    {
                        Logger.Error("Accepting a connection failed", ex);
                    }

                    continue;
                }

                _ = Task.Run(() => HandleConnectionAsync(client));
            }
        }

        private async Task HandleConnectionAsync(TcpClient client)
        {
            TWebSocketSession session = null;
            try
            {
                client.NoDelay = true;
                var stream = client.GetStream();
                var headers = await ReadHandshakeAsync(stream).ConfigureAwait(false);
                // Only the RFC 6455 handshake, keyed by Sec-WebSocket-Key, is answered in this
                // stub, so a client using an older WebSocket draft gets 400 here, unlike
                // SuperSocket's server, which also speaks those drafts.
                if (headers == null
                    || !headers.TryGetValue("Upgrade", out var upgrade) || !string.Equals(upgrade, "websocket", StringComparison.OrdinalIgnoreCase)
                    || !headers.TryGetValue("Sec-WebSocket-Key", out var key))
                {
                    await WriteAsync(stream, "HTTP/1.1 400 Bad Request\r\nConnection: close\r\nContent-Length: 0\r\n\r\n").ConfigureAwait(false);
                    return;
                }

                var newSession = new TWebSocketSession
                {
                    AppServer = this,
                    SessionID = Guid.NewGuid().ToString(),
                    RemoteEndPoint = (IPEndPoint)client.Client.RemoteEndPoint,
                    LocalEndPoint = (IPEndPoint)client.Client.LocalEndPoint
                };
                foreach (var header in headers)
                {
                    newSession.Items[header.Key] = header.Value;
                }

                headers.TryGetValue("Sec-WebSocket-Version", out var version);
                newSession.SecWebSocketVersion = version;
                headers.TryGetValue("Origin", out var origin);

                if (!ValidateHandshake(newSession, origin))
                {
                    await WriteAsync(stream, "HTTP/1.1 403 Forbidden\r\nConnection: close\r\nContent-Length: 0\r\n\r\n").ConfigureAwait(false);
                    return;
                }

                var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key.Trim() + HandshakeGuid)));
                await WriteAsync(stream, "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: "
                                         + accept + "\r\n\r\n").ConfigureAwait(false);

                var socket = NetWebSocket.CreateFromStream(stream, new WebSocketCreationOptions { IsServer = true });
                newSession.Open(socket);
                session = newSession;
                _sessions[session.SessionID] = session;
                OnNewSessionConnected(session);

                await ReceiveAsync(session, socket).ConfigureAwait(false);
                await session.CloseAsync(CloseReason.ClientClosing).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Debug($"Connection from {client.Client?.RemoteEndPoint} failed", ex);
                session?.Abort(CloseReason.SocketError);
            }
            finally
            {
                if (session != null)
                {
                    session.Connected = false;
                    try
                    {
                        OnSessionClosed(session, session.CloseReason);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error($"Closing session {session.SessionID} failed", ex);
                    }

                    _sessions.TryRemove(session.SessionID, out _);
                }

                client.Dispose();
            }
        }

        /// <summary>
        /// Reads whole messages until the client closes; each text message runs its command.
        /// </summary>
        private async Task ReceiveAsync(TWebSocketSession session, NetWebSocket socket)
        {
            var buffer = new byte[8192];
            var message = new MemoryStream();
            while (true)
            {
                var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    return;
                }

                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage)
                {
                    continue;
                }

                // Binary messages are read and then dropped in this stub, unlike SuperSocket's
                // server, which hands them to its NewDataReceived event; this stub has no such
                // event.
                if (result.MessageType == WebSocketMessageType.Text)
                {
                    var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                    try
                    {
                        ExecuteCommand(session, SubRequestInfo.Parse(text));
                    }
                    catch (Exception ex)
                    {
                        Logger.Error($"Command from session {session.SessionID} failed", ex);
                    }
                }

                message.SetLength(0);
            }
        }

        /// <summary>
        /// Reads the HTTP request up to its blank line and returns its headers, or null when the
        /// connection ends first or the request is too long.
        /// </summary>
        private static async Task<Dictionary<string, string>> ReadHandshakeAsync(NetworkStream stream)
        {
            var request = new List<byte>();
            var one = new byte[1];
            while (request.Count < 4 || request[request.Count - 4] != '\r' || request[request.Count - 3] != '\n'
                   || request[request.Count - 2] != '\r' || request[request.Count - 1] != '\n')
            {
                if (request.Count >= MaxHandshakeLength || await stream.ReadAsync(one, 0, 1).ConfigureAwait(false) == 0)
                {
                    return null;
                }

                request.Add(one[0]);
            }

            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var lines = Encoding.UTF8.GetString(request.ToArray()).Split("\r\n");
            foreach (var line in lines.Skip(1))
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                {
                    headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                }
            }

            return headers;
        }

        private static Task WriteAsync(NetworkStream stream, string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            return stream.WriteAsync(bytes, 0, bytes.Length);
        }
    }

    /// <summary>
    /// The WebSocket server of the plain WebSocketSession.
    /// </summary>
    public class WebSocketServer : WebSocketServer<WebSocketSession>
    {
        public WebSocketServer(IEnumerable<ISubProtocol<WebSocketSession>> subProtocols)
            : base(subProtocols)
        {
        }

        public WebSocketServer(ISubProtocol<WebSocketSession> subProtocol)
            : base(subProtocol)
        {
        }
    }
}
