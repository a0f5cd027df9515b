/*
 * ILoggerFactory that routes every category to one PrivenexLoggerProvider it owns, and disposes
 * that provider when the factory is disposed.
 */
using Microsoft.Extensions.Logging;


namespace ObriNo.Web.Public.Core.Infrastructure.Logging
{
    public class PrivenexLoggerFactory : ILoggerFactory
    {
        private PrivenexLoggerProvider _provider;

        public PrivenexLoggerFactory()
        {
            _provider = new PrivenexLoggerProvider();
        }

        /// <summary>
        /// Added providers are ignored, so all loggers come from the single provider.
        /// </summary>
        public void AddProvider(ILoggerProvider provider)
        {
            // nope
        }

        public ILogger CreateLogger(string categoryName)
        {
            return _provider.CreateLogger(categoryName);
        }

        public void Dispose()
        {
            _provider.Dispose();
        }
    }
}
