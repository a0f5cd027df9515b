/*
 * Serves the JSON endpoints that let a browser device ask for and confirm authorization, read
 * localization and eflag settings, and, for callers that pass IsClientValid, list, authorize,
 * block, update and delete stored clients. Device endpoints identify the caller by the "dt"
 * cookie, the remote IP address and a best-effort host name and MAC lookup from the base class,
 * then hand these to the authentication service. Client-management endpoints run IsClientValid
 * first and turn an ArgumentException from the service into 404 when its ParamName is "clientId"
 * and into 400 otherwise. Settings come from the timing service client and the server's current
 * culture.
 */
namespace ObriNo.Web.Private.Core.Controllers {
    using System;
    using System.Globalization;
    using System.Linq;
    using System.Security.Authentication;
    using System.Text.Json;
    using System.Threading.Tasks;

    using ObriNo.Core.Enums;
    using ObriNo.Web.Private.Core.Infrastructure;
    using ObriNo.Web.Private.Core.Model.Domain;
    using ObriNo.Web.Private.Core.Services;
    using ObriNoService.Client;

    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Http.Features;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.Extensions.Logging;

    using Data;
    using System.Net.NetworkInformation;

    [ApiController]
    public class ApiController : ApiControllerBase {
        private readonly IAuthenticationService _authService;
        private readonly ITimingServiceClient _timingServiceClient;
        private readonly ITimingSettings _timingSettings;
        private readonly IDb _db;
        private readonly ILogger<ApiController> _logger;

        public ApiController(IAuthenticationService authService, ITimingServiceClient timingServiceClient, ITimingSettings timingSettings, IDb db, IDnsClient dnsClient, IHttpContextAccessor accessor, ILogger<ApiController> logger) : base(authService, dnsClient, accessor) {
            _authService = authService;
            _timingServiceClient = timingServiceClient;
            _timingSettings = timingSettings;
            _db = db;
            _logger = logger;
        }

        /// <summary>
        /// Registers or refreshes a device and returns its authorization state, then writes the
        /// device id chosen by the service back into the "dt" cookie. A first-time device that sent
        /// no cookie (deviceId null) gets one valid for a year, and later calls present it. Any
        /// exception is logged and rethrown, so the failure still reaches the framework's error
        /// handling.
        /// </summary>
        [HttpPost("/api/authorizeDevice")]
        public async Task<IActionResult> AuthorizeDevice() {
            try {
                string? deviceId = GetDeviceId();
                var ipAddr = GetIpAddress();

                // Lookup failures do not stop the request: the host name falls back to the IP text
                // and the MAC address to an empty string.
                var hostName = TryGetHostName(ipAddr);
                var hostMac = TryGetMacAddress(ipAddr);

                var resp = _authService.RequestAuthorization(deviceId, ipAddr.ToString(), hostName, hostMac, UserAgent);

                string? timingName = await _timingSettings.GetTimingName();
                
                // The cookie holds resp.DeviceId, not the incoming id, so the service decides
                // which id the device keeps; HttpOnly keeps it out of page script.
                Response.Cookies.Append("dt", resp.DeviceId, new CookieOptions {
                    Expires = DateTime.UtcNow.AddYears(1),
                    HttpOnly = true,
                    Secure = false, // Required for same-site cookies on non https sites.
                    IsEssential = true
                });

                // Authorized needs both the service's flag and a non-blank token, so an authorized
                // response with an empty token still reports false.
                return Ok(new {
                    Authorized = resp.Authorized && !string.IsNullOrWhiteSpace(resp.Token),
                    resp.AuthCode,
                    resp.Token,
                    resp.Expiry,
                    resp.Blocked,
                    resp.Claims,
                    TimingName = timingName
                });
            } catch (Exception ex) {
                _logger.LogError(ex, "Failed to authorise device: " + ex);
                throw;
            }
        }

        public class VerifyDeviceArgs {
            public string AuthCode { get; set; }
        }

        /// <summary>
        /// Exchanges an auth code for a token; the service returns a tuple of token, expiry and
        /// claims, and Authorized is true only when the token is non-blank. An
        /// AuthenticationException or ArgumentException from verification becomes a bare 401
        /// instead of an error.
        /// </summary>
        [HttpPost("/api/verifyDevice")]
        public async Task<IActionResult> VerifyDevice(VerifyDeviceArgs args) {
            string? deviceId = GetDeviceId();
            var ipAddr = GetIpAddress();

            var hostName = TryGetHostName(ipAddr);
            var hostMac = TryGetMacAddress(ipAddr);

            try {
                var identity = _authService.VerifyClientDevice(args.AuthCode, deviceId, ipAddr.ToString(), hostName, hostMac, UserAgent);
                string? timingName = await _timingSettings.GetTimingName();
                return Ok(new {
                    Authorized = !string.IsNullOrWhiteSpace(identity.Item1),
                    Token = identity.Item1,
                    TokenExpiry = identity.Item2,
                    Claims = identity.Item3,
                    TimingName = timingName
                });
            } catch (AuthenticationException) {
                return Unauthorized();
            } catch (ArgumentException) {
                return Unauthorized();
            }
        }


        // ======================================================================================
        //  SETTINGS
        // ======================================================================================

        [HttpGet("/api/localizationSettings")]
        public IActionResult GetLocalizationSettings() {
            // Both formats come from the culture the server runs under, not from the requesting
            // browser.
            var dateFormat = GetDateFormat();
            var timeFormat = GetTimeFormat();
            return Ok(new {
                DateFormat = dateFormat,
                TimeFormat = timeFormat
            });
        }

        /// <summary>
        /// Returns only the eflag switch and filter from the timing service; an unsuccessful
        /// response is thrown as an exception with the service's error text instead of being
        /// returned as a status code.
        /// </summary>
        [HttpGet("/api/eflagSettings")]
        public async Task<IActionResult> GetEflagSettings() {
            var resp = await _timingServiceClient.DriverNotification.GetSettings();

            if (resp.Success) {
                return Ok(new {
                    resp.EflagEnabled,
                    Filter = resp.Filter
                });
            }

            throw new Exception("Error loading settings: " + resp.Error);
        }

        // ==============================================================================================
        //  CLIENT MANAGEMENT
        // ==============================================================================================

        [HttpGet("/api/claims")]
        public IActionResult GetClaims() {
            // Returns every claim in Claims.AllClaims, not the claims held by the caller.
            if (!IsClientValid(UserHostAddress, Request.Headers)) {
                return Unauthorized();
            }

            return Ok(Claims.AllClaims);
        }

        [HttpGet("/api/clients")]
        public IActionResult GetClients() {
            if (!IsClientValid(UserHostAddress, Request.Headers)) {
                return Unauthorized();
            }

            // Reads every Client row straight from the database instead of going through the
            // authentication service; the using declaration disposes the connection when the
            // method returns.
            using var db = _db.Database();
            var clients = db.Fetch<Client>("SELECT * FROM Client");
            // Claims are stored as a JSON string array; a null or blank column becomes an empty
            // array, so "" yields [] while "[\"a\"]" yields ["a"].
            var resp = clients.Select(c => new {
                c.Id,
                c.HostName,
                c.HostAddress,
                c.MacAddress,
                c.FriendlyName,
                c.UserAgent,
                c.AuthCode,
                c.Token,
                c.Status,
                c.CreatedDateTime,
                c.AuthorizedDateTime,
                c.BlockedDateTime,
                c.LastAccessDateTime,
                Claims = string.IsNullOrWhiteSpace(c.Claims) ? new string[0] : JsonSerializer.Deserialize<string[]>(c.Claims!)
            }).ToList();

            return Ok(resp);
        }

        /// <summary>
        /// ClientId in this body is not read; the route value clientId is what reaches the service.
        /// </summary>
        public class AuthorizeClientArgs {
            public int ClientId { get; set; }
            public string AuthCode { get; set; }
            public string? FriendlyName { get; set; }
            public string[] Claims { get; set; }
        }

        /// <summary>
        /// Shares its name with the device endpoint above but is a separate route that acts on a
        /// stored client chosen by the route id.
        /// </summary>
        [HttpPost("/api/clients/{clientId}/authorize")]
        public IActionResult AuthorizeDevice(int clientId, [FromBody] AuthorizeClientArgs args) {
            if (!IsClientValid(UserHostAddress, Request.Headers)) {
                return Unauthorized();
            }

            try {
                // A missing Claims array is sent as empty, so authorizing without claims leaves
                // the client with none.
                _authService.AuthorizeClient(clientId, args.AuthCode, args.FriendlyName, args.Claims ?? new string[0]);

                return Ok();
            } catch (ArgumentException ex) {
                // An ArgumentException with ParamName "clientId" gives 404 with its message; one
                // naming another parameter, or none, gives 400.
                return ex.ParamName == "clientId" ? NotFound(ex.Message) : BadRequest(ex.Message);
            }
        }

        /// <summary>
        /// As with the other argument classes, the body ClientId is ignored in favour of the route
        /// value.
        /// </summary>
        public class BlockClientArgs {
            public int ClientId { get; set; }
            public string AuthCode { get; set; }
        }

        [HttpPost("/api/clients/{clientId}/block")]
        public IActionResult BlockDevice(int clientId, [FromBody] BlockClientArgs args) {
            if (!IsClientValid(UserHostAddress, Request.Headers)) {
                return Unauthorized();
            }

            try {
                // Blocking also requires the client's auth code, which the service checks and may
                // reject with an ArgumentException.
                _authService.BlockClient(clientId, args.AuthCode);

                return Ok();
            } catch (ArgumentException ex) {
                return ex.ParamName == "clientId" ? NotFound(ex.Message) : BadRequest(ex.Message);
            }
        }

        public class UpdateClientArgs {
            public int ClientId { get; set; }
            public string FriendlyName { get; set; }
            public string[] Claims { get; set; }
        }

        [HttpPost("/api/clients/{clientId}/update")]
        public IActionResult UpdateDevice(int clientId, [FromBody] UpdateClientArgs args) {
            if (!IsClientValid(UserHostAddress, Request.Headers)) {
                return Unauthorized();
            }

            try {
                // A missing Claims array is sent as empty rather than null, so the service always
                // receives an array.
                _authService.UpdateClient(clientId, args.FriendlyName, args.Claims ?? new string[0]);

                return Ok();
            } catch (ArgumentException ex) {
                return ex.ParamName == "clientId" ? NotFound(ex.Message) : BadRequest(ex.Message);
            }
        }

        [HttpDelete("/api/clients/{clientId}")]
        public IActionResult DeleteDevice(int clientId) {
            if (!IsClientValid(UserHostAddress, Request.Headers)) {
                return Unauthorized();
            }

            try {
                // Only an ArgumentException is caught here; any other failure from the service
                // propagates.
                _authService.DeleteClient(clientId);

                return Ok();
            } catch (ArgumentException ex) {
                return ex.ParamName == "clientId" ? NotFound(ex.Message) : BadRequest(ex.Message);
            }
        }

        // ====================================================================
        // Helpers
        // ====================================================================
        private DateFormat GetDateFormat() {
            // Only the first character of the short date pattern decides: "M/d/yyyy" starts with M
            // and gives UsFormat, while "dd/MM/yyyy" or "yyyy-MM-dd" give EuFormat.
            var shortDatePattern = CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern;
            if (shortDatePattern.StartsWith('M')) {
                return DateFormat.UsFormat;
            } else {
                return DateFormat.EuFormat;
            }
        }
        private TimeFormat GetTimeFormat() {
            // A pattern with no capital H counts as 12-hour: "h:mm tt" gives TwelveHour and
            // "HH:mm" gives TwentyFourHour.
            var shortTimePattern = CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern;
            if (!shortTimePattern.Contains('H')) {
                return TimeFormat.TwelveHour;
            } else {
                return TimeFormat.TwentyFourHour;
            }
        }
    }
}
