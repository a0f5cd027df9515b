/*
 * Tests how LicenceServiceClient handles a licensing server that refuses everything. The
 * constructor starts a RefusingLicenceServer on a free loopback port and writes that address into
 * the app config as LicenceServerUrl before any client is built, so the client sends its requests
 * there. Each test gives the client an UncheckedLicence, whose local check always fails, then
 * checks the message returned and whether the client called Revoke. xUnit builds a new instance
 * for every test, so each test gets its own server and port, and Dispose stops it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Net;
using System.Net.Sockets;
using System.Reactive;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using LicenceServer;
using ObriNo.Core.Infrastructure.Logging;
using Xunit;

namespace Privenex.Licencing.Tests
{
    public class LicenceServiceClientTests : IDisposable
    {
        private readonly RefusingLicenceServer _server;

        public LicenceServiceClientTests()
        {
            var port = FreePort();
            _server = new RefusingLicenceServer($"http://127.0.0.1:{port}/");
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // Removing the key first stops Add from joining the new URL onto a value saved by an
            // earlier run.
            config.AppSettings.Settings.Remove("LicenceServerUrl");
            config.AppSettings.Settings.Add("LicenceServerUrl", $"http://127.0.0.1:{port}");
            config.Save(ConfigurationSaveMode.Modified);
            // Makes the next read of ConfigurationManager.AppSettings load the file just saved
            // rather than the cached section.
            ConfigurationManager.RefreshSection("appSettings");
        }

        public void Dispose()
        {
            _server.Dispose();
        }

        [Fact]
        public async Task A_licence_the_server_refuses_is_revoked()
        {
            var licence = new UncheckedLicence();
            var client = new LicenceServiceClient(licence, NullLogger.Instance, "sqlite");

            // A refusal must come back as a definite invalid result, not an indeterminate one, and
            // must revoke the stored licence.
            var (isValid, message, indeterminate) = await client.ValidateLocalLicence();

            Assert.False(isValid);
            Assert.False(indeterminate);
            Assert.Equal("Licence refused by the licensing server", message);
            Assert.True(licence.Revoked);
        }

        [Fact]
        public async Task An_access_code_the_server_refuses_gives_its_reason()
        {
            var licence = new UncheckedLicence();
            var client = new LicenceServiceClient(licence, NullLogger.Instance, "sqlite");

            // A refused access code reports the server's reason as the result string, and the
            // licence already held must not be revoked.
            var (success, result) = await client.RedeemAccessCode("ABC-123");

            Assert.False(success);
            Assert.Equal("Access code refused by the licensing server", result);
            Assert.False(licence.Revoked);
        }

        private static int FreePort()
        {
            // Binding to port 0 makes the OS pick a free port; the listener is stopped at once so
            // the server can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// A stored licence that fails the local check, so the client asks the server about it.
        /// </summary>
        private class UncheckedLicence : ILicense
        {
            /// <summary>
            /// Set only by Revoke, so a test can see whether the client revoked the licence.
            /// </summary>
            public bool Revoked { get; private set; }
            public string Name => "Club";
            public LicenceType LicenceType => LicenceType.Timing;
            /// <summary>
            /// IsValid false together with Validate throwing is what sends the client to the
            /// server.
            /// </summary>
            public bool IsValid => false;
            public string Status => "Licence expired";
            public TimeSpan LeaseTimeout => TimeSpan.Zero;
            public Guid LicenceId { get; } = Guid.NewGuid();
            public string Type => null;
            /// <summary>
            /// One day in the past, which agrees with the expired Status.
            /// </summary>
            public DateTime Expiration => DateTime.UtcNow.AddDays(-1);
            public DateTimeOffset LastLicenceCheck => DateTimeOffset.MinValue;
            public DateTimeOffset LastRenewDate => DateTimeOffset.MinValue;
            public Version LastLicenceCheckVersion => null;
            public IDictionary<string, string> Attributes { get; } = new Dictionary<string, string>();
            public IObservable<Unit> StatusChanged { get; } = new Subject<Unit>();

            public void Validate()
            {
                // Throws with Status as its message, the way a failing local check is reported.
                throw new LicenseException(typeof(UncheckedLicence), this, Status);
            }

            public void Revoke()
            {
                Revoked = true;
            }

            /// <summary>
            /// Left empty, and so is UpdateStats: these tests only look at validation and
            /// revocation.
            /// </summary>
            public void Import(string license, DateTimeOffset lastLicenceCheck, DateTimeOffset lastRenewDate)
            {
            }

            public void UpdateStats(DateTimeOffset utcNow, DateTimeOffset dateTimeOffset)
            {
            }

            public MachineInfo GetMachineInfo()
            {
                return new MachineInfo { MachineName = "timing-pc" };
            }
        }
    }
}
