/*
 * Keeps device access records in the Client table. Devices request access, the operator authorizes
 * or blocks them by id and auth code, and an authorized device trades its code for a token that
 * VerifyClient later checks. Every method that reads or writes the table takes the shared DbLock
 * and opens its own Database for that one call. VerifyClient needs only the token and the
 * in-memory key, so it takes no lock. Claims are stored as a JSON array of codes and read back
 * through ReadClaims.
 */
using System;
using System.Collections.Generic;
using System.Security.Authentication;
using System.Security.Cryptography;
using Jose;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PetaPoco;
using ObriNo.Web.Private.Core.Data;
using ObriNo.Web.Private.Core.Integration;
using ObriNo.Web.Private.Core.Model;
using ObriNo.Web.Private.Core.Model.Domain;

namespace ObriNo.Web.Private.Core.Services
{
    /// <summary>
    /// A device asks for access with the device id held in its cookie. A new device is stored as
    /// Pending with a six-digit auth code, which the operator on the timing machine quotes to
    /// authorize or block it. An authorized device that proves its auth code gets a signed token
    /// (HS256) naming the device and its claims.
    /// </summary>
    public class AuthenticationService : IAuthenticationService
    {
        /// <summary>
        /// A token's exp claim and its stored TokenExpiry both come from this span, counted from
        /// the moment the token is issued.
        /// </summary>
        private static readonly TimeSpan TokenLifetime = TimeSpan.FromDays(365);

        private readonly IDb _db;

        /// <summary>
        /// Made once per process, so tokens issued before a restart no longer verify.
        /// </summary>
        private readonly byte[] _tokenKey = RandomNumberGenerator.GetBytes(32);

        public AuthenticationService(IDb db)
        {
            _db = db;
        }

        public RequestAuthorizationResponse RequestAuthorization(string deviceId, string hostAddress, string hostName,
            string macAddress, string userAgent)
        {
            // Held across the lookup and the write, so no other call of this service changes the
            // row in between.
            lock (_db.DbLock)
            {
                using var db = _db.Database();
                var now = DateTime.Now;
                // A blank or unknown id is treated as a new device: the caller's id is dropped and
                // a fresh one is issued in its place.
                var client = string.IsNullOrWhiteSpace(deviceId) ? null : FindByDeviceId(db, deviceId);
                if (client == null)
                {
                    // Format "N" gives 32 hex digits with no dashes. GetInt32's upper bound is
                    // exclusive, so the code runs from 100000 to 999999 and always has six digits.
                    client = new Client
                    {
                        DeviceId = Guid.NewGuid().ToString("N"),
                        AuthCode = RandomNumberGenerator.GetInt32(100000, 1000000).ToString(),
                        Status = ClientStatus.Pending
                    };
                    // Parameter @7 is used twice, so CreatedDateTime and LastAccessDateTime start
                    // equal.
                    db.Execute("INSERT INTO Client (DeviceId, HostAddress, HostName, MacAddress, UserAgent, AuthCode, Status, CreatedDateTime, LastAccessDateTime) VALUES (@0, @1, @2, @3, @4, @5, @6, @7, @7)",
                        client.DeviceId, hostAddress, hostName, macAddress, userAgent, client.AuthCode, client.Status, now);
                }
                else
                {
                    // The client object keeps the values read before this update; only its id,
                    // status, code, token, expiry and claims are used below.
                    RecordAccess(db, client.Id, hostAddress, hostName, macAddress, now);
                }

                // Pending and blocked devices still get their auth code but no token or claims.
                // Expiry is returned whatever the status, and for a new device it is DateTime's
                // default.
                var authorized = client.Status == ClientStatus.Authorized;
                return new RequestAuthorizationResponse
                {
                    DeviceId = client.DeviceId,
                    Authorized = authorized,
                    Blocked = client.Status == ClientStatus.Blocked,
                    AuthCode = client.AuthCode,
                    Token = authorized ? client.Token : null,
                    Expiry = client.TokenExpiry,
                    Claims = authorized ? ReadClaims(client) : new string[0]
                };
            }
        }

        /// <summary>
        /// A device still pending gets no token. A wrong auth code or a blocked device is refused
        /// with an AuthenticationException; an unknown device with an ArgumentException.
        /// </summary>
        public Tuple<string, DateTime, string[]> VerifyClientDevice(string authCode, string deviceId, string hostAddress, string hostName, string macAddress, string userAgent)
        {
            lock (_db.DbLock)
            {
                using var db = _db.Database();
                // A blank or unknown id throws ArgumentException before the code is compared.
                var client = GetByDeviceId(db, deviceId);
                // The code is checked before the status, so a blocked device quoting a wrong code
                // is told that the code does not match.
                if (client.AuthCode != authCode)
                {
                    throw new AuthenticationException("The auth code does not match the device");
                }

                if (client.Status == ClientStatus.Blocked)
                {
                    throw new AuthenticationException("The device is blocked");
                }

                var now = DateTime.Now;
                // Access is recorded for pending devices too, but not for refused ones, which have
                // already thrown.
                RecordAccess(db, client.Id, hostAddress, hostName, macAddress, now);
                if (client.Status != ClientStatus.Authorized)
                {
                    // A null token and a default expiry tell the caller that the device is still
                    // pending.
                    return Tuple.Create<string, DateTime, string[]>(null, default, new string[0]);
                }

                var claims = ReadClaims(client);
                var expiry = now.Add(TokenLifetime);
                // The payload is JSON signed with the process key. VerifyClient checks sub, exp is
                // in Unix seconds, and claims becomes the identity's claims. For example, a token
                // issued at Unix second N gets exp N + 31,536,000, which is 365 × 86,400.
                var token = JWT.Encode(JsonConvert.SerializeObject(new
                {
                    sub = client.DeviceId,
                    name = client.FriendlyName,
                    claims,
                    exp = new DateTimeOffset(expiry).ToUnixTimeSeconds()
                }), _tokenKey, JwsAlgorithm.HS256);

                // Each successful verify issues a new token and overwrites the stored one;
                // RequestAuthorization hands that stored token back later.
                db.Execute("UPDATE Client SET Token = @0, TokenExpiry = @1 WHERE Id = @2", token, expiry, client.Id);
                return Tuple.Create(token, expiry, claims);
            }
        }

        /// <summary>
        /// Unlike the overload above, this one needs no auth code and makes no token. A blank or
        /// unknown id throws ArgumentException, and access is recorded whatever the status.
        /// </summary>
        public (bool ClientAuthorised, string[] AuthorisedClaims) VerifyClientDevice(string deviceId, string hostAddress, string hostName, string macAddress)
        {
            lock (_db.DbLock)
            {
                using var db = _db.Database();
                var client = GetByDeviceId(db, deviceId);
                RecordAccess(db, client.Id, hostAddress, hostName, macAddress, DateTime.Now);

                return client.Status == ClientStatus.Authorized ? (true, ReadClaims(client)) : (false, new string[0]);
            }
        }

        /// <summary>
        /// The token must carry this process's signature, name the device and be unexpired.
        /// </summary>
        public IUserIdentity VerifyClient(string token, string deviceId)
        {
            JObject payload;
            try
            {
                // Any decode failure, including a bad signature, a key from an earlier process or
                // malformed JSON, is rethrown as AuthenticationException, so callers catch one
                // type.
                payload = JObject.Parse(JWT.Decode(token, _tokenKey, JwsAlgorithm.HS256));
            }
            catch (Exception ex)
            {
                throw new AuthenticationException("Invalid token", ex);
            }

            // A missing sub reads as null, which matches only a null deviceId.
            if (payload.Value<string>("sub") != deviceId)
            {
                throw new AuthenticationException("The token belongs to another device");
            }

            // Compared in whole Unix seconds, so a token is still accepted during the second that
            // exp names.
            if (payload.Value<long>("exp") < DateTimeOffset.Now.ToUnixTimeSeconds())
            {
                throw new AuthenticationException("The token has expired");
            }

            // A token without a claims member yields an identity with no claims.
            return new UserIdentity(payload.Value<string>("name"), payload["claims"]?.ToObject<string[]>() ?? new string[0]);
        }

        public void AuthorizeClient(int clientId, string authCode, string friendlyName, string[] claims)
        {
            lock (_db.DbLock)
            {
                using var db = _db.Database();
                // An unknown id or a code other than the one the operator quoted throws
                // ArgumentException, and nothing is written.
                CheckAuthCode(GetById(db, clientId), authCode);
                // The stored token is left as it is; the device gets a new one at its next
                // code-quoting VerifyClientDevice.
                db.Execute("UPDATE Client SET Status = @0, FriendlyName = @1, Claims = @2, AuthorizedDateTime = @3 WHERE Id = @4",
                    ClientStatus.Authorized, friendlyName, JsonConvert.SerializeObject(claims), DateTime.Now, clientId);
            }
        }

        public void BlockClient(int clientId, string authCode)
        {
            lock (_db.DbLock)
            {
                using var db = _db.Database();
                CheckAuthCode(GetById(db, clientId), authCode);
                // Once the status is Blocked, the code-quoting VerifyClientDevice refuses the
                // device and the id-only overload reports it as unauthorized.
                db.Execute("UPDATE Client SET Status = @0, Token = NULL, BlockedDateTime = @1 WHERE Id = @2", ClientStatus.Blocked, DateTime.Now, clientId);
            }
        }

        public void UpdateClient(int clientId, string friendlyName, string[] claims)
        {
            lock (_db.DbLock)
            {
                using var db = _db.Database();
                // No auth code is asked for here; zero changed rows means no client has this id.
                if (db.Execute("UPDATE Client SET FriendlyName = @0, Claims = @1 WHERE Id = @2", friendlyName, JsonConvert.SerializeObject(claims), clientId) == 0)
                {
                    throw new ArgumentException("No client " + clientId, nameof(clientId));
                }
            }
        }

        public void DeleteClient(int clientId)
        {
            lock (_db.DbLock)
            {
                using var db = _db.Database();
                // Zero deleted rows means no client has this id.
                if (db.Execute("DELETE FROM Client WHERE Id = @0", clientId) == 0)
                {
                    throw new ArgumentException("No client " + clientId, nameof(clientId));
                }
            }
        }

        private static Client FindByDeviceId(Database db, string deviceId)
        {
            // Returns null when no row matches. When several rows match, the first one returned is
            // used.
            return db.FirstOrDefault<Client>("SELECT * FROM Client WHERE DeviceId = @0", deviceId);
        }

        private static Client GetByDeviceId(Database db, string deviceId)
        {
            // Blank ids skip the query and throw just as unknown ones do.
            return (string.IsNullOrWhiteSpace(deviceId) ? null : FindByDeviceId(db, deviceId))
                ?? throw new ArgumentException("Unknown device", nameof(deviceId));
        }

        private static Client GetById(Database db, int clientId)
        {
            return db.FirstOrDefault<Client>("SELECT * FROM Client WHERE Id = @0", clientId)
                ?? throw new ArgumentException("No client " + clientId, nameof(clientId));
        }

        /// <summary>
        /// Throws ArgumentException, whereas VerifyClientDevice throws AuthenticationException for
        /// the same mismatch.
        /// </summary>
        private static void CheckAuthCode(Client client, string authCode)
        {
            if (client.AuthCode != authCode)
            {
                throw new ArgumentException("The auth code does not match the client", nameof(authCode));
            }
        }

        /// <summary>
        /// Updates only the network details and the last access time; status, code and token are
        /// untouched.
        /// </summary>
        private static void RecordAccess(Database db, int clientId, string hostAddress, string hostName, string macAddress, DateTime now)
        {
            db.Execute("UPDATE Client SET HostAddress = @0, HostName = @1, MacAddress = @2, LastAccessDateTime = @3 WHERE Id = @4",
                hostAddress, hostName, macAddress, now, clientId);
        }

        private static string[] ReadClaims(Client client)
        {
            // A null, empty or blank column gives no claims instead of a parse error.
            return string.IsNullOrWhiteSpace(client.Claims) ? new string[0] : JsonConvert.DeserializeObject<string[]>(client.Claims);
        }

        /// <summary>
        /// Built only by VerifyClient from the token payload, without reading the database.
        /// </summary>
        private class UserIdentity : IUserIdentity
        {
            public UserIdentity(string userName, IEnumerable<string> claims)
            {
                UserName = userName;
                Claims = claims;
            }

            public string UserName { get; }

            public IEnumerable<string> Claims { get; }
        }
    }
}
