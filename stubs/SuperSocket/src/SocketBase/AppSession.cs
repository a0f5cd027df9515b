// Stand-in for SuperSocket's WebSocket server (SuperSocket.SocketBase): written from the timing service's calls.
using System.Collections.Generic;
using System.Net;

namespace SuperSocket.SocketBase
{
    /// <summary>
    /// One connected client: its id, the ends of its connection and the items gathered for it.
    /// The server fills these in when the client connects.
    /// </summary>
    public abstract class AppSession<TAppSession, TRequestInfo> : IAppSession
        where TAppSession : AppSession<TAppSession, TRequestInfo>, new()
        where TRequestInfo : class
    {
        private volatile bool _connected;

        protected AppSession()
        {
            Items = new Dictionary<object, object>();
        }

        public string SessionID { get; internal set; }

        public IPEndPoint RemoteEndPoint { get; internal set; }

        public IPEndPoint LocalEndPoint { get; internal set; }

        /// <summary>
        /// Values kept with the session; a WebSocket session holds its handshake headers here under
        /// the names the client sent (for example "User-Agent").
        /// </summary>
        public IDictionary<object, object> Items { get; }

        /// <summary>
        /// True from the accepted handshake until the connection starts closing.
        /// </summary>
        public bool Connected
        {
            get { return _connected; }
            internal set { _connected = value; }
        }
    }
}
