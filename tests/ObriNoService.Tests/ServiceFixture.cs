using System;
using System.IO;
using Castle.Windsor;
using ObriNo.Core.Infrastructure.Logging;
using ObriNoService.Client;

namespace ObriNoService.Tests
{
    /// <summary>
    /// The timing service started in-process as Program starts it (Bootstrapper container and
    /// TimingServer) over a new database in a temp folder.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        // A loopback address of its own: the client always connects on port 2012.
        public const string ServiceIp = "127.0.0.43";

        private readonly string _folder;
        private readonly IWindsorContainer _container;
        private readonly TimingServer _server;

        public ServiceFixture()
        {
            _folder = Path.Combine(Path.GetTempPath(), "ObriNoService.Tests", Guid.NewGuid().ToString("N"));
            DatabaseFile = Path.Combine(_folder, "timing.db3");

            var bootstrapper = new Bootstrapper();
            _container = bootstrapper.CreateContainer(DatabaseFile);
            _server = bootstrapper.StartServer(_container, ServiceIp, 2012)
                      ?? throw new InvalidOperationException("The timing server did not start");
        }

        public string DatabaseFile { get; }

        public ITimingServiceClient Connect()
        {
            var client = new TimingServiceClient(NullLogger.Instance, "ServiceTests");
            if (!client.ConnectTo(ServiceIp, 10000).GetAwaiter().GetResult())
            {
                throw new InvalidOperationException("The client did not connect");
            }

            return client;
        }

        public void Dispose()
        {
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
