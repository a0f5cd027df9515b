using System;
using System.IO;
using Castle.Windsor;
using ObriNo.Core.Enums;
using ObriNo.Core.Infrastructure.Logging;
using ObriNoService.Client;

namespace ObriNo.UI.Tests
{
    /// <summary>
    /// The timing service started in-process as its Program starts it (Bootstrapper container and
    /// TimingServer) over a new database in a temp folder, and one client connected to it as the
    /// desktop client connects, with the club set up.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        // A loopback address of its own: the client always connects on port 2012.
        public const string ServiceIp = "127.0.0.44";

        private readonly string _folder;
        private readonly IWindsorContainer _container;
        private readonly ObriNoService.TimingServer _server;

        public ServiceFixture()
        {
            _folder = Path.Combine(Path.GetTempPath(), "ObriNo.UI.Tests", Guid.NewGuid().ToString("N"));

            var bootstrapper = new ObriNoService.Bootstrapper();
            _container = bootstrapper.CreateContainer(Path.Combine(_folder, "timing.db3"));
            _server = bootstrapper.StartServer(_container, ServiceIp, 2012)
                      ?? throw new InvalidOperationException("The timing server did not start");

            var client = new TimingServiceClient(NullLogger.Instance, "TimingUI");
            if (!client.ConnectTo(ServiceIp, 10000).GetAwaiter().GetResult())
            {
                throw new InvalidOperationException("The client did not connect");
            }

            // Set up as a club at first start, as the client's first-time setup does: the club's
            // promoter is the default one that new events are held under.
            var setup = client.Setup.ApplyInitialSettings(true, false, "Club Racing", "club", "club", 1, "", "club", "", null, null, null, 0, null, null,
                false, KartAssignmentType.Manual).GetAwaiter().GetResult();
            if (!setup.Success)
            {
                throw new InvalidOperationException("The first-time setup failed: " + setup.Error);
            }

            Client = client;
        }

        public ITimingServiceClient Client { get; }

        public void Dispose()
        {
            Client.Dispose();
            _server.Stop();
            _container.Dispose();
            try
            {
                Directory.Delete(_folder, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
