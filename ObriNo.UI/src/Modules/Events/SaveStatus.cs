/*
 * Three save outcomes; None is 0, so it is the default value.
 */
namespace ObriNo.UI.Modules.Events
{
    public enum SaveStatus
    {
        None,
        Ok,
        Failed
    }
}
