/*
 * Settings contract for service shutdown, server connection mode and full timing control when
 * remote; unset enum values default to LeaveRunning and Local.
 */
namespace ObriNo.UI.Infrastructure
{
    public enum ServiceShutdownBehaviour
    {
        LeaveRunning,
        ShutDown,
        AskOnExit
    }

    public enum ServerConnectionMode
    {
        Local,
        Ask
    }

    public interface ISystemSettings
    {
        ServiceShutdownBehaviour ServiceShutdownBehaviour { get; set; }
        ServerConnectionMode ServerConnectionMode { get; set; }
        bool FullTimingControlWhenRemote { get; set; }
    }
}
