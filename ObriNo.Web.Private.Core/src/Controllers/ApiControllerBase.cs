namespace ObriNo.Web.Private.Core.Controllers {
    using System;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Security.Authentication;

    using ObriNo.Web.Private.Core.Infrastructure;
    using ObriNo.Web.Private.Core.Model.Domain;
    using ObriNo.Web.Private.Core.Services;

    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Http.Features;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.Extensions.Primitives;

    public abstract class ApiControllerBase : ControllerBase {
        private readonly IAuthenticationService _authService;
        private readonly IDnsClient _dnsClient;
        private readonly IHttpContextAccessor _accessor;

        public ApiControllerBase(IAuthenticationService authService, IDnsClient dnsClient, IHttpContextAccessor accessor) {
            _authService = authService;
            _dnsClient = dnsClient;
            _accessor = accessor;
        }

        protected string UserHostAddress => GetIpAddress().ToString();

        protected string UserAgent => _accessor.HttpContext!.Request.Headers["User-Agent"];

        protected string? GetDeviceId() {
            return _accessor.HttpContext!.Request.Cookies["dt"];
        }

        protected IPAddress? GetIpAddress() {
            var hostAddress = _accessor.HttpContext.Connection?.RemoteIpAddress;
            if (hostAddress == null) {
                return null;
            }

            if (hostAddress.AddressFamily == AddressFamily.InterNetworkV6) {
                if (hostAddress.IsIPv4MappedToIPv6) {
                    hostAddress = hostAddress.MapToIPv4();
                } else if (hostAddress.Equals(IPAddress.IPv6Loopback)) {
                    // Some browsers connecting to the local machine will issue a ::1 IPV6 address as loopback, which their builtin DNS can't always resolve.
                    // This code works around this by correcting the actual IP address to the loopback address.
                    hostAddress = IPAddress.Loopback;
                } else {
                    // It appears in ASP.Net Core 2.2+ explicit DualMode sockets mean mapped mode is no longer handled no matter what the system is set to do.
                    // Lookup and resolve to IPV4 address if present so we don't use IPV6 for host and mac address lookups later, or some browsers may not provide mac addresses.
                    hostAddress = _dnsClient.GetIpV4Address(hostAddress);
                }
            }

            return hostAddress;
        }

        protected string TryGetMacAddress(IPAddress hostAddress) {
            try {
                return _dnsClient.GetMacAddress(hostAddress);
            } catch (Exception) {
                return "";
            }
        }

        protected string TryGetHostName(IPAddress hostAddress) {
            try {
                return _dnsClient.GetHostname(hostAddress);
            } catch (Exception) {
                return hostAddress.ToString();
            }
        }

        protected bool IsClientValid(string requestUserHostAddress, IHeaderDictionary requestHeaders) {
            var validIpAddresses = _dnsClient.ValidLocalIpAddresses;
            if (!validIpAddresses.Any(ip => string.Equals(ip, requestUserHostAddress, StringComparison.OrdinalIgnoreCase))) {
                return false;
            }

            var key = requestHeaders.TryGetValue("Authorization", out var headerValue) ? headerValue.FirstOrDefault() : "";
            return StringComparer.OrdinalIgnoreCase.Compare(key, "Token token=AUTH_KEY_PLACEHOLDER") == 0;
        }

        protected bool ClientAuthorized(Claim[] requiredClaims, ClaimsMatch claimsMatch) {
            var deviceId = GetDeviceId();
            var ipAddr = GetIpAddress();

            var hostName = TryGetHostName(ipAddr);
            var hostMac = TryGetMacAddress(ipAddr);

            try {
                var (authOk, clientClaims) = _authService.VerifyClientDevice(deviceId, ipAddr.ToString(), hostName, hostMac);
                return authOk && HasValidClaim(clientClaims, requiredClaims, claimsMatch);
            } catch (AuthenticationException) {
                return false;
            } catch (ArgumentException) {
                return false;
            }
        }

        private bool HasValidClaim(string[] clientClaims, Claim[] requiredClaims, ClaimsMatch claimsMatch) {
            switch (claimsMatch) {
                case ClaimsMatch.Any: {
                    return clientClaims.Any(c => requiredClaims.Any(rc => rc.Code == c));
                }
                case ClaimsMatch.All: {
                    return requiredClaims.All(c => clientClaims.Contains(c.Code));
                }
            }
            return false;
        }
    }
}
