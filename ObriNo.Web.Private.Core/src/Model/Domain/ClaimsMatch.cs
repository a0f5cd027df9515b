/*
 * Two-value mode, Any or All, passed with a list of claims to ClientAuthorized.
 */
namespace ObriNo.Web.Private.Core.Model.Domain
{
    public enum ClaimsMatch
    {
        Any,
        All
    }
}
