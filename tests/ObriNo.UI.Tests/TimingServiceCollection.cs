using System;
using System.Threading.Tasks;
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
}
