// Stand-in for the X2 SDK's entry object (MylapsSDK.SDK): creates MTA connections and pumps the
// SDK message queue. Plain: there is no queue to pump.
using System;
using MylapsSDK.Objects;

namespace MylapsSDK
{
    public class SDK : IDisposable
    {
        private SDK()
        {
        }

        public static SDK CreateSDK(string applicationName)
        {
            return new SDK();
        }

        public MTA CreateMTA()
        {
            return new MTA();
        }

        public void ProcessMessageQueue()
        {
        }

        public void Dispose()
        {
        }
    }
}
