// Stand-in for SuperSocket's WebSocket server (SuperSocket.SocketBase): written from the timing service's calls.
namespace SuperSocket.SocketBase
{
    /// <summary>
    /// Why a session closed.
    /// </summary>
    public enum CloseReason
    {
        /// <summary>The server was stopped.</summary>
        ServerShutdown,

        /// <summary>The client closed the connection.</summary>
        ClientClosing,

        /// <summary>The connection failed or was dropped.</summary>
        SocketError
    }
}
