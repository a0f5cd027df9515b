using System;

namespace ObriNo.Web.Private.Core.Integration
{
    /// <summary>
    /// What a device learns when it asks for access: the device id to keep in its cookie, the auth
    /// code the operator quotes, and, once authorized, its token and claims.
    /// </summary>
    public class RequestAuthorizationResponse
    {
        public string DeviceId { get; set; }

        public bool Authorized { get; set; }

        public bool Blocked { get; set; }

        public string AuthCode { get; set; }

        public string Token { get; set; }

        public DateTime Expiry { get; set; }

        public string[] Claims { get; set; }
    }
}
