using System;

namespace ObriNo.Web.Private.Core.Model.Domain
{
    /// <summary>
    /// A browser or device known to the web app: one row of the Client table. DeviceId is the
    /// value of the device's "dt" cookie; Claims holds a JSON array of claim codes.
    /// </summary>
    public class Client
    {
        public int Id { get; set; }

        public string DeviceId { get; set; }

        public string HostName { get; set; }

        public string HostAddress { get; set; }

        public string MacAddress { get; set; }

        public string FriendlyName { get; set; }

        public string UserAgent { get; set; }

        public string AuthCode { get; set; }

        public string Token { get; set; }

        public DateTime TokenExpiry { get; set; }

        public ClientStatus Status { get; set; }

        public DateTime CreatedDateTime { get; set; }

        public DateTime AuthorizedDateTime { get; set; }

        public DateTime BlockedDateTime { get; set; }

        public DateTime LastAccessDateTime { get; set; }

        public string Claims { get; set; }
    }
}
