// Stand-in for SuperSocket's WebSocket server (SuperSocket.SocketBase.Protocol): written from the timing service's calls.
namespace SuperSocket.SocketBase.Protocol
{
    /// <summary>
    /// A request of a plain string-line protocol; the service only names it as a session's request type.
    /// </summary>
    public class StringRequestInfo
    {
    }
}
