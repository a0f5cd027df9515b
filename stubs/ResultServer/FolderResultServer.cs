// Stand-in for the outside result services the exports post to: the promoter's results site
// (api/v2/uploads.json, api/v2/upload/championshipTable), the UKart and TKZ result uploads
// (multipart "file" part), the client admin service (api/v1/timingStats), the S3 bucket of
// the TKZ export (PutObject, path-style PUT /bucket/key) and the live results site the web
// publisher posts each live result to (the promoter's live timing address).
// It keeps what it is sent in a folder and answers from it.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ResultServer
{
    /// <summary>
    /// Listens on a prefix such as http://127.0.0.1:5070/. Every POST is stored in the folder as
    /// NNNN-path.json (a gzip body unpacked, the "file" part of a multipart form taken out), with
    /// the request line and headers beside it in NNNN-path.headers.txt, and answered 200
    /// {"stored":"NNNN-path.json"}. A PUT is an S3 PutObject: its object (aws-chunked bodies
    /// unpacked) is stored the same way and answered 200 with its ETag. GET received lists the stored uploads as a JSON array and
    /// GET received/{name} returns one of them.
    /// </summary>
    public sealed class FolderResultServer : IDisposable
    {
        private const string ReceivedPath = "/received";
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _folder;
        private int _sequence;

        public FolderResultServer(string prefix, string folder)
        {
            _folder = Directory.CreateDirectory(folder).FullName;
            _sequence = Directory.GetFiles(_folder, "*.json").Length;
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            Task.Run(Serve);
        }

        public string Folder => _folder;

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

                try
                {
                    await Answer(context);
                }
                catch (Exception e)
                {
                    Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url} failed: {e.Message}");
                    context.Response.StatusCode = 500;
                    context.Response.Close();
                }
            }
        }

        private async Task Answer(HttpListenerContext context)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath;
            int status;
            string contentType = "application/json";
            byte[] body;

            if (request.HttpMethod == "PUT")
            {
                var name = await Store(request);
                status = 200;
                body = new byte[0];
                using (var md5 = System.Security.Cryptography.MD5.Create())
                {
                    context.Response.AddHeader("ETag", "\"" + Convert.ToHexString(md5.ComputeHash(File.ReadAllBytes(Path.Combine(_folder, name)))).ToLowerInvariant() + "\"");
                }
            }
            else if (request.HttpMethod == "POST")
            {
                var name = await Store(request);
                status = 200;
                body = Encoding.UTF8.GetBytes($"{{\"stored\":\"{name}\"}}");
            }
            else if (path.TrimEnd('/').Equals(ReceivedPath, StringComparison.OrdinalIgnoreCase))
            {
                var names = Directory.GetFiles(_folder, "*.json").Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal);
                status = 200;
                body = Encoding.UTF8.GetBytes("[" + string.Join(",", names.Select(n => $"\"{n}\"")) + "]");
            }
            else
            {
                var file = path.StartsWith(ReceivedPath + "/", StringComparison.OrdinalIgnoreCase)
                    ? Path.Combine(_folder, Path.GetFileName(Uri.UnescapeDataString(path.Substring(ReceivedPath.Length + 1))))
                    : null;
                body = file != null && File.Exists(file) ? await File.ReadAllBytesAsync(file) : null;
                status = body == null ? 404 : 200;
                if (file != null && !file.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                {
                    contentType = "text/plain";
                }
                body ??= "{}"u8.ToArray();
            }

            Console.WriteLine($"{request.HttpMethod} {path} -> {status}");
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = body.Length;
            await context.Response.OutputStream.WriteAsync(body, 0, body.Length);
            context.Response.Close();
        }

        private async Task<string> Store(HttpListenerRequest request)
        {
            byte[] data;
            using (var ms = new MemoryStream())
            {
                await request.InputStream.CopyToAsync(ms);
                data = ms.ToArray();
            }

            if (string.Equals(request.Headers["Content-Encoding"], "gzip", StringComparison.OrdinalIgnoreCase))
            {
                using var gzip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress);
                using var unpacked = new MemoryStream();
                await gzip.CopyToAsync(unpacked);
                data = unpacked.ToArray();
            }

            if ((request.Headers["x-amz-content-sha256"] ?? "").StartsWith("STREAMING-", StringComparison.Ordinal))
            {
                data = UnpackAwsChunked(data);
            }

            var boundary = GetBoundary(request.ContentType);
            if (boundary != null)
            {
                data = GetFilePart(data, boundary) ?? data;
            }

            var stem = $"{Interlocked.Increment(ref _sequence):D4}-{MakeName(request.Url.AbsolutePath)}";
            var headers = new StringBuilder();
            headers.AppendLine($"{request.HttpMethod} {request.Url.PathAndQuery}");
            foreach (var key in request.Headers.AllKeys)
            {
                headers.AppendLine($"{key}: {request.Headers[key]}");
            }

            await File.WriteAllTextAsync(Path.Combine(_folder, stem + ".headers.txt"), headers.ToString());
            await File.WriteAllBytesAsync(Path.Combine(_folder, stem + ".json"), data);
            return stem + ".json";
        }

        /// <summary>
        /// The payload of an aws-chunked body: chunks of "hex-size[;extensions]\r\n" then that many
        /// bytes and "\r\n", up to the chunk of size 0 (the trailers after it are dropped).
        /// </summary>
        private static byte[] UnpackAwsChunked(byte[] data)
        {
            var payload = new MemoryStream();
            var crlf = Encoding.ASCII.GetBytes("\r\n");
            var position = 0;
            while (position < data.Length)
            {
                var lineEnd = IndexOf(data, crlf, position);
                var sizeText = Encoding.ASCII.GetString(data, position, lineEnd - position).Split(';')[0];
                var size = Convert.ToInt32(sizeText, 16);
                if (size == 0)
                {
                    break;
                }

                payload.Write(data, lineEnd + crlf.Length, size);
                position = lineEnd + crlf.Length + size + crlf.Length;
            }

            return payload.ToArray();
        }

        /// <summary>
        /// "api/v2/uploads.json" gives "api_v2_uploads".
        /// </summary>
        private static string MakeName(string path)
        {
            var name = path.Trim('/');
            if (name.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                name = name.Substring(0, name.Length - 5);
            }

            var chars = name.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray();
            return chars.Length == 0 ? "root" : new string(chars);
        }

        private static string GetBoundary(string contentType)
        {
            if (contentType == null || !contentType.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            var part = contentType.Split(';').Select(p => p.Trim()).FirstOrDefault(p => p.StartsWith("boundary=", StringComparison.OrdinalIgnoreCase));
            return part?.Substring("boundary=".Length).Trim('"');
        }

        /// <summary>
        /// The content of the form part named "file", or null when there is none.
        /// </summary>
        private static byte[] GetFilePart(byte[] data, string boundary)
        {
            var delimiter = Encoding.ASCII.GetBytes("--" + boundary);
            var headerEnd = Encoding.ASCII.GetBytes("\r\n\r\n");
            var start = IndexOf(data, delimiter, 0);
            while (start >= 0)
            {
                var partStart = start + delimiter.Length;
                var next = IndexOf(data, delimiter, partStart);
                if (next < 0)
                {
                    return null;
                }

                var headersEnd = IndexOf(data, headerEnd, partStart);
                if (headersEnd > 0 && headersEnd < next)
                {
                    var partHeaders = Encoding.UTF8.GetString(data, partStart, headersEnd - partStart);
                    if (partHeaders.Contains("name=file", StringComparison.OrdinalIgnoreCase) || partHeaders.Contains("name=\"file\"", StringComparison.OrdinalIgnoreCase))
                    {
                        var contentStart = headersEnd + headerEnd.Length;
                        var contentEnd = next - 2; // the CRLF before the next delimiter
                        return data.Skip(contentStart).Take(Math.Max(0, contentEnd - contentStart)).ToArray();
                    }
                }

                start = next;
            }

            return null;
        }

        private static int IndexOf(byte[] data, byte[] pattern, int from)
        {
            for (var i = from; i <= data.Length - pattern.Length; i++)
            {
                var match = true;
                for (var j = 0; j < pattern.Length; j++)
                {
                    if (data[i + j] != pattern[j])
                    {
                        match = false;
                        break;
                    }
                }

                if (match)
                {
                    return i;
                }
            }

            return -1;
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
