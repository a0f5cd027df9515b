// Stand-in for the X2 SDK's data containers (MylapsSDK.Containers): each holds the handler the
// SDK calls when its data changes. Plain: no data ever arrives.
using System.Collections.Generic;
using MylapsSDK.NotifyHandlers;
using MylapsSDK.Objects;

namespace MylapsSDK.Containers
{
    public class PassingContainer
    {
        public NotifyHandler<List<Passing>, PassingContainer> NotifyHandlers;
    }

    public class IOEventContainer
    {
        public NotifyHandler<List<IOEvent>, IOEventContainer> NotifyHandlers;
    }

    public class PassingTriggerContainer
    {
        public NotifyHandler<List<PassingTrigger>, PassingTriggerContainer> NotifyHandlers;
    }

    public class LoopTriggerContainer
    {
        public NotifyHandler<LoopTrigger, LoopTriggerContainer> NotifyHandlers;
    }

    public class DeviceStatusContainer
    {
        public NotifyHandler<DeviceStatus, DeviceStatusContainer> NotifyHandlers;
    }

    public class LoopStatusContainer
    {
        public NotifyHandler<LoopStatus, LoopStatusContainer> NotifyHandlers;
    }

    public class LoopContainer
    {
        public NotifyHandler<List<Loop>, LoopContainer> NotifyHandlers;

        public List<Loop> All { get; } = new List<Loop>();

        public bool AllDataAvailable => false;
    }

    public class DeviceContainer
    {
        public NotifyHandler<List<Device>, DeviceContainer> NotifyHandlers;
    }

    public class SystemSetupContainer
    {
        public NotifyHandler<List<SystemSetup>, SystemSetupContainer> NotifyHandlers;

        public SystemSetup CurrentSystemSetup => null;
    }
}
