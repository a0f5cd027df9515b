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
                string file = null;
                var contentType = "application/octet-stream";
                if (path.TrimEnd('/').Equals("/api/v1/releases", StringComparison.OrdinalIgnoreCase))
                {
                    file = Path.Combine(_folder, "releases.json");
                    contentType = "application/json";
                }
                else if (path.StartsWith(DownloadPath, StringComparison.OrdinalIgnoreCase))
                {
                    file = Path.Combine(_folder, Path.GetFileName(Uri.UnescapeDataString(path.Substring(DownloadPath.Length))));
                }

                byte[] body;
                if (file != null && File.Exists(file))
                {
                    body = await File.ReadAllBytesAsync(file);
                    context.Response.StatusCode = 200;
                }
                else
                {
                    body = contentType == "application/json" ? "[]"u8.ToArray() : Array.Empty<byte>();
                    context.Response.StatusCode = contentType == "application/json" ? 200 : 404;
                }

                Console.WriteLine($"GET {path} -> {context.Response.StatusCode}");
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
