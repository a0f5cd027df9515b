using System.Threading.Tasks;
using ObriNo.Core.Infrastructure.Logging;

namespace ObriNo.Core.Extensions
{
    /// <summary>
    ///     Extensions for tasks that are started and not awaited.
    /// </summary>
    public static class TaskExtensions
    {
        /// <summary>
        ///     Lets the task run on without awaiting it; if it fails, the failure is logged (with
        ///     the context, when given) instead of going unobserved.
        /// </summary>
        /// <param name="task">The task.</param>
        /// <param name="logger">The logger.</param>
        /// <param name="context">What the task was doing.</param>
        public static void NotAwaited(this Task task, ILogger logger, string context = null)
        {
            task.ContinueWith(
                t => logger?.Error($"{context ?? "Task not awaited"} failed: {t.Exception.Unwrap().Message}", t.Exception.Unwrap()),
                TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
