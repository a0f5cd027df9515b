using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using Xunit;

namespace ObriNo.UI.Tests
{
    /// <summary>
    /// One timing service for every test class: it listens on a fixed port.
    /// </summary>
    [CollectionDefinition(Name)]
    public class TimingServiceCollection : ICollectionFixture<ServiceFixture>
    {
        public const string Name = "Timing service";

        /// <summary>
        /// The screens load and hear from the service on their own threads (async void handlers,
        /// service notifications), as they do behind the window; this waits for what they show.
        /// </summary>
        public static async Task Until(Func<bool> condition, string what)
        {
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline)
                {
                    throw new TimeoutException("Gave up waiting for " + what);
                }

                await Task.Delay(20);
            }
        }
    }

    /// <summary>
    /// The service's client, but the named call answers as the client does when the connection
    /// drops: a failed response with its error.
    /// </summary>
    public class CallFails : DispatchProxy
    {
        private ITimingServiceClient _client;
        private string _call;

        public static ITimingServiceClient Create(ITimingServiceClient client, string call)
        {
            var proxy = Create<ITimingServiceClient, CallFails>();
            ((CallFails)(object)proxy)._client = client;
            ((CallFails)(object)proxy)._call = call;
            return proxy;
        }

        protected override object Invoke(MethodInfo method, object[] args)
        {
            if (method.Name != _call)
            {
                return method.Invoke(_client, args);
            }

            var type = method.ReturnType.GetGenericArguments()[0];
            var response = (CommandResponseBase)Activator.CreateInstance(type);
            response.Error = "Operation timed out";
            return typeof(Task).GetMethod(nameof(Task.FromResult)).MakeGenericMethod(type).Invoke(null, new object[] { response });
        }
    }

    /// <summary>
    /// The service's client, but the named call throws as on a dropped connection.
    /// </summary>
    public class CallThrows : DispatchProxy
    {
        public ITimingServiceClient Client;
        public string Call;

        protected override object Invoke(MethodInfo method, object[] args) =>
            method.Name == Call ? throw new IOException("The connection dropped") : method.Invoke(Client, args);
    }
}
