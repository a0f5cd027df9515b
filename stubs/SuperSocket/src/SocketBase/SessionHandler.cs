// Stand-in for SuperSocket's WebSocket server (SuperSocket.SocketBase): written from the timing service's calls.
namespace SuperSocket.SocketBase
{
    /// <summary>
    /// Handler of a session event carrying one value, such as the close reason.
    /// </summary>
    public delegate void SessionHandler<TAppSession, TParam>(TAppSession session, TParam value);
}
