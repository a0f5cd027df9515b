// Stand-in for the outside licensing server (licence validation and access-code redemption).
// It never issues or confirms a licence: every validation is answered "not valid" and every
// access code is rejected.
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace LicenceServer
{
    /// <summary>
    /// Listens on a prefix such as http://127.0.0.1:5080/ and answers
    /// POST api/v1/licence/validate with 200 {"IsValid":false,...} and
    /// POST api/v1/licence/redeemAccessCode with 422 {"IsValid":false,...}.
    /// </summary>
    public sealed class RefusingLicenceServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public RefusingLicenceServer(string prefix)
        {
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }

                var path = context.Request.Url.AbsolutePath.TrimEnd('/');
                var (status, body) = path.EndsWith("/api/v1/licence/validate", StringComparison.OrdinalIgnoreCase)
                    ? (200, "{\"IsValid\":false,\"Message\":\"Licence refused by the licensing server\",\"Licence\":null}")
                    : path.EndsWith("/api/v1/licence/redeemAccessCode", StringComparison.OrdinalIgnoreCase)
                        ? (422, "{\"IsValid\":false,\"Message\":\"Access code refused by the licensing server\",\"Licence\":null}")
                        : (404, "{}");
                Console.WriteLine($"{context.Request.HttpMethod} {path} -> {status}");

                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = bytes.Length;
                await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
