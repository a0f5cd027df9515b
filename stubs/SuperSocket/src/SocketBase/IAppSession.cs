// Stand-in for SuperSocket's WebSocket server (SuperSocket.SocketBase): written from the timing service's calls.
using System.Net;

namespace SuperSocket.SocketBase
{
    /// <summary>
    /// A connected client as seen without its protocol: the two ends of its connection.
    /// </summary>
    public interface IAppSession
    {
        IPEndPoint RemoteEndPoint { get; }

        IPEndPoint LocalEndPoint { get; }
    }
}
