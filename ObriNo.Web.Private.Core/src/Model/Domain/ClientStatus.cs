/*
 * Client status stored with explicit values: Pending 1, Authorized 2, Blocked 3.
 */
namespace ObriNo.Web.Private.Core.Model.Domain
{
    public enum ClientStatus
    {
        Pending = 1,
        Authorized = 2,
        Blocked = 3
    }
}
