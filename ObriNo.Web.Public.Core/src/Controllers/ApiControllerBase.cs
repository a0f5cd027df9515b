/*
 * Reads the calling client's IP address and user agent from the current HTTP request, for
 * controllers that derive from this class. GetIpAddress converts IPv6 to IPv4 where it can. The
 * two Try lookups go through the DNS client and return a fallback instead of throwing. HttpContext
 * is read on every access, so these members only work while a request is being handled.
 */
using System.Net;
using System.Net.Sockets;
using ObriNo.Web.Public.Core.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace ObriNo.Web.Public.Core.Controllers;

public class ApiControllerBase(IDnsClient dnsClient, IHttpContextAccessor accessor) : ControllerBase
{
    protected string UserHostAddress => GetIpAddress().ToString();

    protected string UserAgent => accessor.HttpContext.Request.Headers["User-Agent"].ToString();

    protected IPAddress GetIpAddress()
    {
        IPAddress address = accessor.HttpContext.Connection?.RemoteIpAddress;
        if (address == null) return null;
        
        // An IPv4-mapped address is unwrapped and ::1 becomes 127.0.0.1. Any other IPv6 address is
        // handed to the DNS client to find an IPv4 address.
        if (address.AddressFamily == AddressFamily.InterNetworkV6)
        {
            if (address.IsIPv4MappedToIPv6)
            {
                address = address.MapToIPv4();
            }
            else if (address.Equals(IPAddress.IPv6Loopback))
            {
                address = IPAddress.Loopback;
            }
            else
            {
                address = dnsClient.GetIpV4Address(address);
            }
        }

        return address;
    }

    protected string TryGetMacAddress(IPAddress hostAddress)
    {
        try
        {
            return dnsClient.GetMacAddress(hostAddress);
        }
        catch (Exception)
        {
            return "";
        }
    }

    protected string TryGetHostName(IPAddress hostAddress)
    {
        try
        {
            return dnsClient.GetHostname(hostAddress);
        }
        catch (Exception)
        {
            return hostAddress.ToString();
        }
    }
}
