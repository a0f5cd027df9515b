/*
 * Keeps one shared HttpClient per origin in a static cache and hands out small wrappers that send
 * requests through it. For looks up the cached client under the _sync lock, reuses it until it
 * expires and otherwise makes and caches a new one. SendAsync removes the origin's entry whenever
 * a send throws or returns a non-success status, so the next For call builds a fresh client.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace ObriNo.Core.Infrastructure
{
    public class HttpClientWrapper
    {
        /// <summary>
        /// This is a plain static Dictionary; every access is guarded by _sync.
        /// </summary>
        static Dictionary<string, Tuple<HttpClient, DateTime>> _httpClients = new Dictionary<string, Tuple<HttpClient, DateTime>>();
        static readonly object _sync = new object();

        readonly string _key;
        readonly HttpClient _client;
        HttpClientWrapper(string key, HttpClient client)
        {
            _key = key;
            _client = client;
        }

        public static HttpClientWrapper For(Uri url, TimeSpan? timeout = null)
        {
            var now = DateTime.UtcNow;
            // Path and query are ignored, so every URL on one origin shares a client; for example
            // https on host h gives "https:h" at port 443 and "https:h:8443" at port 8443.
            var key = url.Scheme + ":" + url.Host + (url.IsDefaultPort ? "" : $":{url.Port}");
            
            lock (_sync)
            {
                var httpClient = (_httpClients.TryGetValue(key, out var cachedClient)) ? cachedClient : null;

                if (httpClient != null)
                {
                    // A cached client is reused only until its expiry time. After that it is
                    // replaced; it is not disposed, since other wrappers may still use it.
                    if (httpClient.Item2 > now)
                        return new HttpClientWrapper(key, httpClient.Item1);
                }

                var client = new HttpClient();

                // The timeout is applied only to a newly made client; a cached client keeps the
                // timeout it was created with, whatever later callers pass.
                if (timeout.HasValue)
                    client.Timeout = timeout.Value;

                // Expiry is set 30 minutes from creation, and reuse does not extend it.
                _httpClients[key] = Tuple.Create(client, now.AddMinutes(30));
                return new HttpClientWrapper(key, client);
            }
        }

        public async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request)
        {
            return await SendAsync(() => _client.SendAsync(request));
        }

        public async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            return await SendAsync(() => _client.SendAsync(request, ct));
        }

        async Task<HttpResponseMessage> SendAsync(Func<Task<HttpResponseMessage>> cmd)
        {
            try 
            {
                var response = await cmd();

                // Only the cache entry goes; this wrapper still holds and returns through its own
                // client.
                if (!response.IsSuccessStatusCode)
                    lock (_sync)
                        _httpClients.Remove(_key);

                return response;
            }
            catch (Exception) 
            {
                lock (_sync)
                    _httpClients.Remove(_key);
                // A bare throw rethrows the original exception with its stack trace after the
                // entry is removed.
                throw;
            }
        }
    }
}
