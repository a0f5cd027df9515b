/*
 * Message severity levels numbered 1 to 3, rising with severity.
 */
namespace ObriNo.UI.Modules.Tools.Loops
{
    public enum MessageSeverity
    {
        Info = 1,
        Warning = 2,
        Error = 3
    }
}
