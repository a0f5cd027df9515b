using System;

namespace ObriNoService.Utils
{
    /// <summary>
    /// Marks an interface method as a remote call sent over the service socket, with the longest
    /// wait for its reply. Without TimeoutMilliseconds the wait is the 20 seconds that Query uses
    /// by default.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = true, AllowMultiple = false)]
    public sealed class WebSocketClientMethodAttribute : Attribute
    {
        public int TimeoutMilliseconds { get; set; } = 20 * 1000;
    }
}
