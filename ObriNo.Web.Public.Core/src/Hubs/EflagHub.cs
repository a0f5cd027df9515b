/*
 * Empty SignalR hub that anonymous clients connect to; EflagHubPublisher pushes "eflag" messages
 * through its hub context.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;

namespace ObriNo.Web.Public.Core.Hubs;

[AllowAnonymous]
public class EflagHub : Hub
{
    public EflagHub()
    {
    }
}
