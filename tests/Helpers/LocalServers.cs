/*
 * Supplies the local endpoints and scratch folders the tests run against. LocalHttpServer accepts
 * each connection on its own thread, reads the request head, records the unescaped path and
 * replies from a route table. A route can send a chosen status, a Content-Length that differs from
 * the body, or a delay. LocalTcpServer hands the text of one read to a function the test supplies
 * and writes back its result. TempDir creates a uniquely named folder under the temp path and
 * deletes it on dispose.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Tests.Helpers
{
    /// <summary>A plain HTTP/1.1 host on 127.0.0.1 that answers each path from a table.</summary>
    internal sealed class LocalHttpServer : IDisposable
    {
        private readonly TcpListener _listener;
        /// <summary>
        /// Keyed by path with one leading slash; it is concurrent because tests may add routes
        /// while connection threads are looking them up.
        /// </summary>
        private readonly ConcurrentDictionary<string, Reply> _routes = new ConcurrentDictionary<string, Reply>();

        /// <summary>
        /// Port 0 lets the system pick a free port; Port and BaseUrl read back the one actually
        /// bound.
        /// </summary>
        public LocalHttpServer(int port = 0)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            // A background thread, so a listener a test never disposes does not keep the process
            // alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
        public string BaseUrl => "http://127.0.0.1:" + Port + "/";
        /// <summary>
        /// Holds each requested path, unescaped and without its query, in the order the connection
        /// threads reach it.
        /// </summary>
        public ConcurrentQueue<string> Requests { get; } = new ConcurrentQueue<string>();

        public void Add(string path, byte[] body, int status = 200, long? declaredLength = null, string contentType = "application/octet-stream", int delayMilliseconds = 0)
        {
            // "a/b" and "/a/b" map to the same key "/a/b", which is the form Answer looks paths up
            // in.
            _routes["/" + path.TrimStart('/')] = new Reply { Body = body, Status = status, DeclaredLength = declaredLength, ContentType = contentType, Delay = delayMilliseconds };
        }

        public void Add(string path, string text, int status = 200, string contentType = "text/plain")
        {
            Add(path, Encoding.UTF8.GetBytes(text), status, null, contentType);
        }

        private void Serve()
        {
            while (true)
            {
                TcpClient client;
                // Dispose stops the listener, which makes AcceptTcpClient throw and ends this
                // loop.
                try { client = _listener.AcceptTcpClient(); }
                catch { return; }
                // One thread per connection keeps a delayed reply from holding up other requests.
                new Thread(() => Answer(client)) { IsBackground = true }.Start();
            }
        }

        private void Answer(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    var head = new StringBuilder();
                    // Reads one byte at a time up to the blank line that ends the head. Any
                    // request body is never read, and a connection closed before the blank line
                    // gets no reply.
                    while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
                    {
                        var b = stream.ReadByte();
                        if (b < 0) return;
                        head.Append((char)b);
                    }

                    // The request line "GET /a%20b?x=1 HTTP/1.1" gives "/a%20b?x=1", then
                    // "/a%20b", then "/a b", which is the key the route must be registered under.
                    var path = Uri.UnescapeDataString(head.ToString().Split(' ')[1].Split('?')[0]);
                    Requests.Enqueue(path);
                    Reply reply;
                    if (!_routes.TryGetValue(path, out reply))
                    {
                        reply = new Reply { Status = 404, Body = Encoding.ASCII.GetBytes("not found"), ContentType = "text/plain" };
                    }

                    Thread.Sleep(reply.Delay);
                    // Only 200 and 404 get their usual reason text; any other status is sent as
                    // Error. With DeclaredLength 100 and a 10-byte body, the client is told 100
                    // bytes but gets 10 before the connection closes.
                    var header = "HTTP/1.1 " + reply.Status + " " + (reply.Status == 200 ? "OK" : reply.Status == 404 ? "Not Found" : "Error") + "\r\n" +
                                 "Content-Type: " + reply.ContentType + "\r\n" +
                                 "Content-Length: " + (reply.DeclaredLength ?? reply.Body.Length) + "\r\nConnection: close\r\n\r\n";
                    var bytes = Encoding.ASCII.GetBytes(header);
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Write(reply.Body, 0, reply.Body.Length);
                }
                catch (IOException)
                {
                }
            }
        }

        public void Dispose()
        {
            _listener.Stop();
        }

        private sealed class Reply
        {
            public byte[] Body;
            public int Status;
            public long? DeclaredLength;
            public string ContentType;
            public int Delay;
        }
    }

    /// <summary>A TCP listener on 127.0.0.1 that answers each request text with what the test computes from it.</summary>
    internal sealed class LocalTcpServer : IDisposable
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);

        public LocalTcpServer(Func<string, string> answer)
        {
            _listener.Start();
            // Clients are handled one after another on this single thread. Each gets one Read of
            // up to 1024 bytes, passed to answer untrimmed.
            new Thread(() =>
            {
                while (true)
                {
                    // A SocketException or ObjectDisposedException, as after Dispose stops the
                    // listener, ends the thread; an IOException from one client only skips that
                    // client.
                    try
                    {
                        using (var client = _listener.AcceptTcpClient())
                        using (var stream = client.GetStream())
                        {
                            var buffer = new byte[1024];
                            var read = stream.Read(buffer, 0, buffer.Length);
                            var reply = Encoding.ASCII.GetBytes(answer(Encoding.ASCII.GetString(buffer, 0, read)));
                            stream.Write(reply, 0, reply.Length);
                        }
                    }
                    catch (SocketException) { return; }
                    catch (ObjectDisposedException) { return; }
                    catch (IOException) { }
                }
            }) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public void Dispose()
        {
            _listener.Stop();
        }
    }

    internal sealed class TempDir : IDisposable
    {
        public TempDir()
        {
            // The GUID in N format is 32 hex digits with no dashes, so each instance gets its own
            // folder.
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "launcher-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
        }

        public string Path { get; }

        /// <summary>
        /// With text, creates any missing parent folders and writes the file; without text, only
        /// returns the full path.
        /// </summary>
        public string File(string relative, string text = null)
        {
            var full = System.IO.Path.Combine(Path, relative);
            if (text != null)
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full));
                System.IO.File.WriteAllText(full, text);
            }

            return full;
        }

        public void Dispose()
        {
            // Errors are swallowed, so a file still held open leaves the folder behind instead of
            // failing the test.
            try { Directory.Delete(Path, true); } catch { }
        }
    }
}
