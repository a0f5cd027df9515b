/*
 * Serves display configuration and playlists to TV screens. The configuration request identifies
 * the caller by the IP address the base class reports, plus a MAC address and host name looked up
 * from it, and sends these with the screen id to the timing service's TV client. Playlists come
 * back as a full list and are filtered here by id. Failed replies raise exceptions, and timeouts
 * propagate unchanged.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ObriNo.Web.Public.Core.Services;
using ObriNoService.Client;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace ObriNo.Web.Public.Core.Controllers;

[ApiController]
public class TvConfigController : ApiControllerBase
{
    private readonly ITimingServiceClient _timingServiceClient;

    /// <inheritdoc />
    public TvConfigController(ITimingServiceClient timingServiceClient, IDnsClient dnsClient, IHttpContextAccessor accessor)
        : base(dnsClient, accessor)
    {
        _timingServiceClient = timingServiceClient;
    }

    [HttpGet("/tvConfig/{screenId}")]
    public async Task<IActionResult> GetTvConfiguration(string screenId)
    {
        var ipAddress = GetIpAddress();
        var macAddress = TryGetMacAddress(ipAddress);
        var hostname = TryGetHostName(ipAddress);
        try
        {
            var tvConfig = await _timingServiceClient.Tv.GetTvConfiguration(ipAddress.ToString(), macAddress, hostname, screenId);
            if (tvConfig.Success)
            {
                return Ok(new { items = tvConfig.Config });
            }

            throw new Exception(tvConfig.Error);
        }
        catch (TimeoutException)
        {
            throw;
        }
    }

    [HttpGet("/tvPlaylist/{playlistId}")]
    public async Task<IActionResult> GetTvPlaylist(int playlistId)
    {
        try
        {
            var playlists = await _timingServiceClient.Tv.GetPlaylists();
            if (playlists.Success)
            {
                // The first playlist with a matching Id is returned; for example, a request for 7
                // when no playlist has Id 7 gets a 404.
                var playlist = playlists.PlayLists.FirstOrDefault(pl => pl.Id == playlistId);
                if (playlist is not null)
                {
                    return Ok(new { items = playlist });
                }
                return NotFound();
            }
            throw new Exception(playlists.Error);
        }
        catch (TimeoutException)
        {
            throw;
        }
    }
}
