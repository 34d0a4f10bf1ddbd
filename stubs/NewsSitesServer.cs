// Replaces the two news sites, www.6park.com and www.wenxuecity.com, which can't be reached here:
// an HTTP proxy bound to 127.0.0.1 (point http_proxy at ProxyUrl) that answers each request with the
// file stubs/NewsSites/<host>/<path> ("/" is index.html, the query is ignored), or with 404.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Stubs
{
    public class NewsSitesServer : IDisposable
    {
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly string root;

        public NewsSitesServer(string root)
        {
            this.root = root;
            Requests = new ConcurrentQueue<string>();
            listener.Start();
            ProxyUrl = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            Task.Run(Accept);
        }

        public string ProxyUrl { get; private set; }

        /// <summary>"GET url", with "  Referer: ..." when the request has one.</summary>
        public ConcurrentQueue<string> Requests { get; private set; }

        /// <summary>Where each request is written as it comes, if anywhere.</summary>
        public TextWriter Log { get; set; }

        public void Dispose()
        {
            // Stopping the listener makes the pending accept fail, so Accept returns and later
            // connections to ProxyUrl get no answer. Requests already being answered still finish.
            listener.Stop();
        }

        private async Task Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                _ = Task.Run(() => Answer(client));
            }
        }

        private void Answer(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                string[] requestLine = (reader.ReadLine() ?? "").Split(' ');
                Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (string line = reader.ReadLine(); !string.IsNullOrEmpty(line); line = reader.ReadLine())
                {
                    int colon = line.IndexOf(':');
                    headers[line.Substring(0, colon)] = line.Substring(colon + 1).Trim();
                }
                if (requestLine.Length < 2)
                {
                    // A request line with fewer than two parts gets no response at all; the
                    // connection is simply closed.
                    return;
                }

                Uri url = new Uri(requestLine[1].StartsWith("/") ? "http://" + headers["Host"] + requestLine[1] : requestLine[1]);
                string referer;
                string request = requestLine[0] + " " + url + (headers.TryGetValue("Referer", out referer) ? "  Referer: " + referer : "");
                Requests.Enqueue(request);
                Log?.WriteLine("(news sites) " + request);

                string file = Path.Combine(root, url.Host, url.AbsolutePath.TrimStart('/'));
                file = url.AbsolutePath.EndsWith("/") ? Path.Combine(file, "index.html") : file;
                bool found = File.Exists(file);
                byte[] body = found ? File.ReadAllBytes(file) : Encoding.ASCII.GetBytes("Not found");
                string status = found ? "200 OK" : "404 Not Found";
                stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Length: " + body.Length
                    + "\r\nContent-Type: " + ContentType(file) + "\r\nConnection: close\r\n\r\n"));
                stream.Write(body);
            }
        }

        private static string ContentType(string file)
        {
            switch (Path.GetExtension(file))
            {
                case ".png":
                    return "image/png";
                case ".gif":
                    return "image/gif";
                case ".jpg":
                    return "image/jpeg";
                default:
                    // Every other extension, .jpeg among them, is labelled text/html, so the
                    // content type need not match the bytes served.
                    return "text/html";
            }
        }
    }
}
