using System;
using System.Threading.Tasks;

namespace ObriNo.UI.Extensions
{
    public static class AsyncEx
    {
        /// <summary>
        /// Starts the work without waiting for it, for callers that cannot await, such as property
        /// setters and activation.
        /// </summary>
        public static void InvokeAsync(Func<Task> action)
        {
            _ = action();
        }
    }
}
