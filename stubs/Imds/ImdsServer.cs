// Stand-in for the instance metadata service, which only a cloud instance has: it serves a folder
// over HTTP on 127.0.0.1 as the service's /latest/ tree.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Imds
{
    /// <summary>
    /// Serves a folder as the /latest/ tree of the metadata service: a GET of a file answers with
    /// its bytes, of a folder with its entries one a line (sub-folders ending in '/'), of anything
    /// missing with 404; PUT /latest/api/token answers with a new random token. One request a
    /// connection; a request body is not read.
    /// </summary>
    public sealed class ImdsServer : IDisposable
    {
        private const string Tree = "/latest/";

        private readonly string root;
        private readonly TcpListener listener;
        private readonly Thread worker;

        /// <summary>
        /// Starts serving the folder on http://127.0.0.1:port/latest/.
        /// </summary>
        public ImdsServer(string folder, int port)
        {
            this.root = Path.GetFullPath(folder);
            this.listener = new TcpListener(IPAddress.Loopback, port);
            this.listener.Start();
            this.worker = new Thread(this.Serve);
            this.worker.IsBackground = true;
            this.worker.Start();
        }

        /// <summary>
        /// Stops serving.
        /// </summary>
        public void Dispose()
        {
            this.listener.Stop();
            this.worker.Join();
        }

        private void Serve()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = this.listener.AcceptTcpClient();
                }
                catch (SocketException)
                {
                    // The listener was stopped.
                    return;
                }

                using (client)
                {
                    try
                    {
                        this.Answer(client.GetStream());
                    }
                    catch (IOException e)
                    {
                        Console.Error.WriteLine("Imds: " + e.Message);
                    }
                }
            }
        }

        private void Answer(NetworkStream stream)
        {
            var reader = new StreamReader(stream, Encoding.ASCII);
            string[] request = (reader.ReadLine() ?? string.Empty).Split(' ');
            while (!string.IsNullOrEmpty(reader.ReadLine()))
            {
                // Headers are not needed.
            }

            byte[] body = request.Length < 2 ? null : this.Find(request[0], Uri.UnescapeDataString(request[1]));
            string status = body == null ? "404 Not Found" : "200 OK";
            body = body ?? new byte[0];
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
            stream.Write(head, 0, head.Length);
            stream.Write(body, 0, body.Length);
        }

        private byte[] Find(string method, string path)
        {
            if (method == "PUT" && path == Tree + "api/token")
            {
                return Encoding.ASCII.GetBytes(Guid.NewGuid().ToString("N"));
            }
            if (method != "GET" || !path.StartsWith(Tree))
            {
                return null;
            }

            string local = Path.Combine(this.root, path.Substring(Tree.Length).TrimEnd('/'));
            if (File.Exists(local))
            {
                return File.ReadAllBytes(local);
            }
            if (!Directory.Exists(local))
            {
                return null;
            }

            var entries = Directory.GetDirectories(local).Select(d => Path.GetFileName(d) + "/")
                .Concat(Directory.GetFiles(local).Select(f => Path.GetFileName(f)))
                .OrderBy(e => e, StringComparer.Ordinal);
            return Encoding.UTF8.GetBytes(string.Join("\n", entries));
        }
    }
}
