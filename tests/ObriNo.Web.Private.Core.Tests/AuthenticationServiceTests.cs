/*
 * Exercises device authorisation in the web authentication service on a fresh SQLite web database
 * per test. A device requests authorisation and gets an auth code and a device id. An operator
 * authorises or blocks it by that code, and the device then trades the code for a token whose
 * device and claims the service checks on later calls.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Security.Authentication;
using ObriNo.Core.Data;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Web.Private.Core.Data;
using ObriNo.Web.Private.Core.Services;
using Xunit;

namespace ObriNo.Web.Private.Core.Tests
{
    /// <summary>
    /// Runs the authentication service on a web database made by the app's own scripts through the
    /// script runner and the PetaPoco stand-in.
    /// </summary>
    public class AuthenticationServiceTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder and
        /// database file.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "webdb-" + Guid.NewGuid().ToString("N"));
        private readonly AuthenticationService _service;

        public AuthenticationServiceTests()
        {
            var db = new Db(new SqLiteDbScriptRunner(NullLogger.Instance, Path.Combine(_root, "web.db"), Path.Combine(AppContext.BaseDirectory, "DbScripts"), false));
            db.Initialize();
            _service = new AuthenticationService(db);
        }

        public void Dispose()
        {
            // Pooled SQLite connections keep the database file open; clearing the pools first lets
            // the folder be deleted.
            SQLiteConnection.ClearAllPools();
            Directory.Delete(_root, true);
        }

        [Fact]
        public void DeviceAuthorizedByOperatorGetsTokenWithItsClaims()
        {
            var request = _service.RequestAuthorization(null, "10.0.0.5", "tablet", "AA-BB", "browser");
            Assert.False(request.Authorized);
            // Pending: the device learns nothing until the operator acts.
            Assert.Null(_service.VerifyClientDevice(request.AuthCode, request.DeviceId, "10.0.0.5", "tablet", "AA-BB", "browser").Item1);

            _service.AuthorizeClient(1, request.AuthCode, "Pit wall", new[] { "HoldClearRacesCircuit" });
            // Once authorised, the same code and device id yield a token, an expiry in the future
            // and the claims the operator granted.
            var (token, expiry, claims) = _service.VerifyClientDevice(request.AuthCode, request.DeviceId, "10.0.0.5", "tablet", "AA-BB", "browser");

            Assert.True(expiry > DateTime.Now);
            Assert.Equal(new[] { "HoldClearRacesCircuit" }, claims);
            var identity = _service.VerifyClient(token, request.DeviceId);
            Assert.Equal("Pit wall", identity.UserName);
            Assert.Equal(new[] { "HoldClearRacesCircuit" }, identity.Claims);
            // The overload without an auth code only reports whether the device is authorised and
            // with which claims.
            var (authorised, authorisedClaims) = _service.VerifyClientDevice(request.DeviceId, "10.0.0.5", "tablet", "AA-BB");
            Assert.True(authorised);
            Assert.Equal(new[] { "HoldClearRacesCircuit" }, authorisedClaims);

            // Asking again with the known device id reports it authorised and hands back the token
            // already issued, not a new one.
            var again = _service.RequestAuthorization(request.DeviceId, "10.0.0.5", "tablet", "AA-BB", "browser");
            Assert.True(again.Authorized);
            Assert.Equal(token, again.Token);
        }

        [Fact]
        public void WrongAuthCodeBlockedDeviceAndForeignTokenAreRefused()
        {
            var request = _service.RequestAuthorization(null, "10.0.0.5", "tablet", "", "browser");
            _service.AuthorizeClient(1, request.AuthCode, "Pit wall", new string[0]);
            var token = _service.VerifyClientDevice(request.AuthCode, request.DeviceId, "10.0.0.5", "tablet", "", "browser").Item1;

            // A wrong code for a known device is an AuthenticationException, while an unknown
            // device id is an ArgumentException. The token is refused on any other device and when
            // truncated.
            Assert.Throws<AuthenticationException>(() => _service.VerifyClientDevice("000000", request.DeviceId, "10.0.0.5", "tablet", "", "browser"));
            Assert.Throws<AuthenticationException>(() => _service.VerifyClient(token, "another-device"));
            Assert.Throws<AuthenticationException>(() => _service.VerifyClient(token.Substring(0, token.Length - 2), request.DeviceId));
            Assert.Throws<ArgumentException>(() => _service.VerifyClientDevice("x", "unknown-device", "10.0.0.5", "tablet", "", "browser"));

            // After blocking, the code no longer yields a token, the device reads as unauthorised
            // and a fresh request reports it blocked.
            _service.BlockClient(1, request.AuthCode);

            Assert.Throws<AuthenticationException>(() => _service.VerifyClientDevice(request.AuthCode, request.DeviceId, "10.0.0.5", "tablet", "", "browser"));
            Assert.False(_service.VerifyClientDevice(request.DeviceId, "10.0.0.5", "tablet", "").ClientAuthorised);
            Assert.True(_service.RequestAuthorization(request.DeviceId, "10.0.0.5", "tablet", "", "browser").Blocked);
        }

        [Theory]
        [InlineData(2, true, "clientId")]
        [InlineData(1, false, "authCode")]
        public void OperatorActionsNameTheArgumentTheyRefuse(int clientId, bool rightCode, string paramName)
        {
            var request = _service.RequestAuthorization(null, "10.0.0.5", "tablet", "", "browser");
            var code = rightCode ? request.AuthCode : "000000";

            Assert.Equal(paramName, Assert.Throws<ArgumentException>(() => _service.AuthorizeClient(clientId, code, "x", new string[0])).ParamName);
            Assert.Equal(paramName, Assert.Throws<ArgumentException>(() => _service.BlockClient(clientId, code)).ParamName);
        }
    }
}
