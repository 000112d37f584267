// Stand-in for the patch control server that play.exe and PatchControlClient ask over TCP.
// It reads the request text and answers from its own settings:
//   a client version older than the newest patch archive in --patches DIR: "UPDATE <host> <path of
//   the next archive>", the archive with the smallest version above the client's;
//   a client at the newest version or above: "READY";
//   with --maintenance, every version request: "FAIL";
//   "REPAIR en" / "REPAIR ar": "REPAIR <--repair url with {lang} replaced>", or "FAIL" when unset.
// Usage: PatchServer.exe --port N --patches DIR --host 127.0.0.1:8000 [--path patches]
//                        [--repair http://127.0.0.1:8000/repair/{lang}/manifest.txt] [--maintenance]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace PatchServer
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < args.Length; i++)
            {
                var hasValue = i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal);
                options[args[i]] = hasValue ? args[++i] : "1";
            }

            string value;
            var port = int.Parse(options.TryGetValue("--port", out value) ? value : "9541", CultureInfo.InvariantCulture);
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("patch control stand-in on 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
            while (true)
            {
                using (var client = listener.AcceptTcpClient())
                using (var stream = client.GetStream())
                {
                    try
                    {
                        var buffer = new byte[256];
                        var read = stream.Read(buffer, 0, buffer.Length);
                        var request = Encoding.ASCII.GetString(buffer, 0, read).Trim('\0', ' ', '\r', '\n');
                        var reply = Answer(request, options);
                        Console.WriteLine(request + " -> " + reply);
                        var bytes = Encoding.ASCII.GetBytes(reply);
                        stream.Write(bytes, 0, bytes.Length);
                    }
                    catch (IOException)
                    {
                    }
                }
            }
        }

        private static string Answer(string request, IDictionary<string, string> options)
        {
            string value;
            if (request.StartsWith("REPAIR", StringComparison.OrdinalIgnoreCase))
            {
                var lang = request.Substring("REPAIR".Length).Trim();
                return options.TryGetValue("--repair", out value) ? "REPAIR " + value.Replace("{lang}", lang) : "FAIL";
            }

            int version;
            if (!int.TryParse(request, NumberStyles.Integer, CultureInfo.InvariantCulture, out version))
            {
                return "FAIL";
            }

            if (options.ContainsKey("--maintenance"))
            {
                return "FAIL";
            }

            var folder = options.TryGetValue("--patches", out value) ? value : ".";
            var next = Directory.Exists(folder)
                ? Directory.GetFiles(folder)
                    .Select(path => new { path, number = ParseVersion(path) })
                    .Where(patch => patch.number > version)
                    .OrderBy(patch => patch.number)
                    .FirstOrDefault()
                : null;
            if (next == null)
            {
                return "READY";
            }

            var prefix = options.TryGetValue("--path", out value) ? value.Trim('/') + "/" : string.Empty;
            var host = options.TryGetValue("--host", out value) ? value : "127.0.0.1";
            return "UPDATE " + host + " " + prefix + Path.GetFileName(next.path);
        }

        private static int ParseVersion(string path)
        {
            int number;
            return int.TryParse(Path.GetFileNameWithoutExtension(path), NumberStyles.Integer, CultureInfo.InvariantCulture, out number) ? number : -1;
        }
    }
}
