// Stand-in for the X2 SDK's notify handler delegates (MylapsSDK.NotifyHandlers): the callbacks a
// container or the MTA calls with new data.
using MylapsSDK.MylapsSDKLibrary;
using MylapsSDK.Objects;

namespace MylapsSDK.NotifyHandlers
{
    public delegate void NotifyHandler<TItems, TContainer>(MDP_NOTIFY_TYPE type, TItems items, TContainer subject);

    public delegate void NotifyConnectionStateHandler(CONNECTIONSTATE state, MTA subject);
}
