/*
 * Stand-in for the launcher's web portal (modpack manifest, version.json, news.json and the files
 * they name, over HTTP): a small HttpListener on 127.0.0.1 that serves the files of a folder. Each
 * answer carries an ETag made from the file's SHA-1, a matching If-None-Match gets 304, query
 * strings are ignored, and a missing file gets 404. Served lists the paths sent with a body.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace DrataVan.Stubs
{
    public sealed class PortalStub : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public string Root { get; }
        public string BaseUrl { get; }
        public ConcurrentQueue<string> Served { get; } = new ConcurrentQueue<string>();

        public PortalStub(string root)
        {
            Root = Path.GetFullPath(root);
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            _ = Task.Run(ServeAsync);
        }

        public string Url(string relativePath) => BaseUrl + "/" + relativePath;

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch { return; }
                _ = Task.Run(() => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            using var response = context.Response;
            string relative = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/');
            string path = Path.GetFullPath(Path.Combine(Root, relative));
            if (!path.StartsWith(Root + Path.DirectorySeparatorChar) || !File.Exists(path))
            {
                response.StatusCode = 404;
                return;
            }

            byte[] body = File.ReadAllBytes(path);
            string etag = "\"" + Convert.ToHexString(SHA1.HashData(body)) + "\"";
            response.Headers["ETag"] = etag;
            if (context.Request.Headers["If-None-Match"] == etag)
            {
                response.StatusCode = 304;
                return;
            }

            Served.Enqueue(relative);
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }

        public void Dispose() => _listener.Close();
    }
}
