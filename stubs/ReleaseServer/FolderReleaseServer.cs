// Stand-in for the outside release server (release list, installer and release-note downloads).
// It serves what a run has put in its folder: releases.json and the files it names.
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace ReleaseServer
{
    /// <summary>
    /// Listens on a prefix such as http://127.0.0.1:5090/ and answers
    /// GET api/v1/releases with the folder's releases.json (a JSON array of releases, [] when
    /// absent) and GET api/v1/releases/download/{file} with that file of the folder.
    /// </summary>
    public sealed class FolderReleaseServer : IDisposable
    {
        private const string DownloadPath = "/api/v1/releases/download/";
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _folder;

        public FolderReleaseServer(string prefix, string folder)
        {
            _folder = folder;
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

                var path = context.Request.Url.AbsolutePath;
                var status = 200;
                var contentType = "application/octet-stream";
                byte[] body;
                if (path.TrimEnd('/').Equals("/api/v1/releases", StringComparison.OrdinalIgnoreCase))
                {
                    var list = Path.Combine(_folder, "releases.json");
                    contentType = "application/json";
                    body = File.Exists(list) ? await File.ReadAllBytesAsync(list) : "[]"u8.ToArray();
                }
                else
                {
                    var file = path.StartsWith(DownloadPath, StringComparison.OrdinalIgnoreCase)
                        ? Path.Combine(_folder, Path.GetFileName(Uri.UnescapeDataString(path.Substring(DownloadPath.Length))))
                        : null;
                    body = file != null && File.Exists(file) ? await File.ReadAllBytesAsync(file) : null;
                    if (body == null)
                    {
                        status = 404;
                        body = Array.Empty<byte>();
                    }
                }

                context.Response.StatusCode = status;
                Console.WriteLine($"GET {path} -> {status}");
                context.Response.ContentType = contentType;
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body, 0, body.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
