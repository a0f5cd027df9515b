// Stand-in for the X2 SDK's MTA (MylapsSDK.Objects.MTA), the connection to an X2 server, and its
// event data. Plain: Connect opens nothing and no state change or data is ever reported.
using System;
using MylapsSDK.Containers;
using MylapsSDK.MylapsSDKLibrary;
using MylapsSDK.NotifyHandlers;

namespace MylapsSDK.Objects
{
    public class MTA : IDisposable
    {
        public NotifyConnectionStateHandler NotifyConnectionStateHandlers;

        public LoopContainer LoopContainer { get; } = new LoopContainer();

        public DeviceContainer DeviceContainer { get; } = new DeviceContainer();

        public SystemSetupContainer SystemSetupContainer { get; } = new SystemSetupContainer();

        public void Connect(string server, string username, string password)
        {
        }

        public SYNCMETHOD GetSyncSource()
        {
            return SYNCMETHOD.NOSYNC;
        }

        public bool TimeIsSynced()
        {
            return false;
        }

        public DateTime GetUTCTimeAsDateTime()
        {
            return DateTime.UtcNow;
        }

        public EventData CreateEventDataLive()
        {
            return new EventData();
        }

        /// <summary>
        /// The from and to arguments are ignored here. The result is the same empty EventData as
        /// CreateEventDataLive.
        /// </summary>
        public EventData CreateEventDataResend(DateTime from, DateTime to)
        {
            return new EventData();
        }

        public void SubscribeToObjectData(MTAOBJECTDATA data)
        {
        }

        public void UnsubscribeFromObjectData(MTAOBJECTDATA data)
        {
        }

        public void Dispose()
        {
        }
    }

    public class EventData
    {
        public PassingContainer PassingContainer { get; } = new PassingContainer();

        public IOEventContainer IOEventContainer { get; } = new IOEventContainer();

        public PassingTriggerContainer PassingTriggerContainer { get; } = new PassingTriggerContainer();

        public LoopTriggerContainer LoopTriggerContainer { get; } = new LoopTriggerContainer();

        public DeviceStatusContainer DeviceStatusContainer { get; } = new DeviceStatusContainer();

        public LoopStatusContainer LoopStatusContainer { get; } = new LoopStatusContainer();

        public void SubscribeToEventData(MTAEVENTDATA data, uint count = 0)
        {
        }

        public void UnsubscribeFromEventData(MTAEVENTDATA data)
        {
        }
    }
}
