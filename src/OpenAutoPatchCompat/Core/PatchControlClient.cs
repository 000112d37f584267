/*
 * Sends one short ASCII request over a fresh TCP connection and reads back a single reply.
 * QueryAsync sends the version as decimal text and parses the reply into a PatchControlResponse,
 * while SendRawAsync returns the reply text as is. Each call links the caller's token with the
 * configured Timeout, which then covers connecting, writing and reading together. Cancellation
 * works by closing the TcpClient, during connect through ConnectWithCancellationAsync and
 * afterwards through a token registration. No state changes after construction, and calls share no
 * connection.
 */
using System;
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace OpenAutoPatchCompat.Core
{
    public sealed class PatchControlClient
    {
        public PatchControlClient(string host, int port, TimeSpan timeout)
        {
            Host = host;
            Port = port;
            Timeout = timeout;
        }

        public string Host { get; private set; }

        public int Port { get; private set; }

        public TimeSpan Timeout { get; private set; }

        public async Task<PatchControlResponse> QueryAsync(int version, CancellationToken cancellationToken)
        {
            using (var linkedSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            using (var client = new TcpClient())
            {
                // The timeout covers the whole exchange, not each step. When it fires, closing the
                // socket can make the pending operation fail with a socket or disposal exception
                // rather than OperationCanceledException.
                linkedSource.CancelAfter(Timeout);
                await ConnectWithCancellationAsync(client, Host, Port, linkedSource.Token).ConfigureAwait(false);
                // The stream's reads may ignore the token, so cancellation or the timeout closes the socket.
                using (linkedSource.Token.Register(client.Close))
                using (var stream = client.GetStream())
                {
                    var payload = Encoding.ASCII.GetBytes(version.ToString(CultureInfo.InvariantCulture));
                    await stream.WriteAsync(payload, 0, payload.Length, linkedSource.Token).ConfigureAwait(false);
                    await stream.FlushAsync(linkedSource.Token).ConfigureAwait(false);

                    // Only one read is made, so a reply longer than 1024 bytes, or split across
                    // TCP segments, is cut to what the first read returns.
                    var buffer = new byte[1024];
                    var bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, linkedSource.Token).ConfigureAwait(false);
                    // Zero bytes means the server closed the connection without replying. Parsing
                    // an empty string gives an Unknown response.
                    if (bytesRead <= 0)
                    {
                        return PatchControlResponse.Parse(string.Empty);
                    }

                    // Padding NULs and whitespace are trimmed, so "READY\r\n" becomes "READY".
                    var responseText = Encoding.ASCII.GetString(buffer, 0, bytesRead).Trim('\0', ' ', '\r', '\n', '\t');
                    return PatchControlResponse.Parse(responseText);
                }
            }
        }

        public async Task<string> SendRawAsync(string request, CancellationToken cancellationToken)
        {
            using (var linkedSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            using (var client = new TcpClient())
            {
                linkedSource.CancelAfter(Timeout);
                await ConnectWithCancellationAsync(client, Host, Port, linkedSource.Token).ConfigureAwait(false);
                // The stream's reads may ignore the token, so cancellation or the timeout closes the socket.
                using (linkedSource.Token.Register(client.Close))
                using (var stream = client.GetStream())
                {
                    // A null request sends an empty payload, and the method still waits for a
                    // reply.
                    var payload = Encoding.ASCII.GetBytes(request ?? string.Empty);
                    await stream.WriteAsync(payload, 0, payload.Length, linkedSource.Token).ConfigureAwait(false);
                    await stream.FlushAsync(linkedSource.Token).ConfigureAwait(false);

                    var buffer = new byte[1024];
                    var bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, linkedSource.Token).ConfigureAwait(false);
                    if (bytesRead <= 0)
                    {
                        return string.Empty;
                    }

                    return Encoding.ASCII.GetString(buffer, 0, bytesRead).Trim('\0', ' ', '\r', '\n', '\t');
                }
            }
        }

        private static async Task ConnectWithCancellationAsync(
            TcpClient client,
            string host,
            int port,
            CancellationToken cancellationToken)
        {
            // ConnectAsync takes no token here, so closing the client is the only way to abort a
            // pending connect. Exceptions from Close are swallowed because the callback runs on
            // whichever thread cancels.
            using (var registration = cancellationToken.Register(() =>
            {
                try
                {
                    client.Close();
                }
                catch
                {
                }
            }))
            {
                await client.ConnectAsync(host, port).ConfigureAwait(false);
                // If the token fired just as the connect completed, this raises
                // OperationCanceledException instead of a later failure on the closed client.
                cancellationToken.ThrowIfCancellationRequested();
            }
        }
    }
}
