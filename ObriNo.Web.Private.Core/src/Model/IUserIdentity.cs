/*
 * User identity exposing a user name and its claims as strings.
 */
using System.Collections.Generic;

namespace ObriNo.Web.Private.Core.Model
{
    public interface IUserIdentity
    {
        string UserName { get; }

        IEnumerable<string> Claims { get; }
    }
}
