using SuperSocket.SocketBase;
using SuperSocket.SocketBase.Protocol;

namespace ObriNoService
{
    /// <summary>
    /// ASCII or string protocol
    /// </summary>
    public class TimingSession : AppSession<TimingSession, StringRequestInfo>
    {
        /// <summary>
        /// Each connected client gets one session, with requests parsed as string lines into
        /// StringRequestInfo.
        /// </summary>
        public TimingSession() : base()
        {

        }
    }
}
