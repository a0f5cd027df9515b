/*
 * Four process lifecycle values; Starting is 0 and therefore the enum default.
 */
namespace ObriNo.UI.Infrastructure
{
    public enum ProcessState
    {
        Starting,
        Started,
        StartupFailed,
        Stopped
    }
}
