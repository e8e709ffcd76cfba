/*
 * Accepts loopback TCP connections, performs the WebSocket upgrade by hand and reads each
 * browser's JSON messages on that connection's own thread. Accept starts a Serve thread per
 * socket. Serve runs Handshake, then feeds ReadMessage into Receive until the connection closes. A
 * pair message carrying the current Code makes that stream the single paired one, and only its
 * snapshot messages become Changed events. Code, paired and connections are shared across threads
 * under gate, while writes to any one stream are serialized by locking the stream itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace Renleno.DesktopLyrics
{
    /// <summary>
    /// WebSocket server on 127.0.0.1:43821 that the web app, in a browser on this computer, pairs
    /// with by the code shown on the overlay and then sends its lyric snapshots to. Events are
    /// raised on the bridge's own threads.
    /// </summary>
    internal sealed class LocalBridge : IDisposable
    {
        private const int Port = 43821;
        private readonly bool local;
        /// <summary>
        /// Guards Code, paired and connections, which the accept thread, the serving threads and
        /// the caller's thread all touch.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// Every open browser stream, so Dispose can close those still being served.
        /// </summary>
        private readonly List<NetworkStream> connections = new List<NetworkStream>();
        private TcpListener listener;
        /// <summary>
        /// The one stream whose snapshots are passed on; null when no browser is paired.
        /// </summary>
        private NetworkStream paired;

        public LocalBridge(bool local, string code)
        {
            this.local = local;
            // A null code draws a fresh random six-digit one.
            Code = code ?? NewCode();
        }

        public event Action Paired;
        public event Action<Snapshot> Changed;
        public event Action Disconnected;

        public string Code { get; private set; }

        public void Start()
        {
            // Throws SocketException when the port is taken, which the window reports.
            listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            // Accepting runs on a background thread so Start returns at once and the thread does
            // not keep the process alive.
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void ResetPairing()
        {
            NetworkStream earlier;
            lock (gate)
            {
                // The new code takes effect and paired is cleared inside the lock, so the old
                // stream's Serve finds itself unpaired when it ends and raises no second
                // Disconnected.
                Code = NewCode();
                earlier = paired;
                paired = null;
            }
            if (earlier != null) Close(earlier);
            // Raised even when nothing was paired.
            Disconnected?.Invoke();
        }

        public void Dispose()
        {
            List<NetworkStream> open;
            lock (gate)
            {
                // Clearing paired first means the serving threads that end below raise no
                // Disconnected.
                paired = null;
                open = connections.ToList();
            }
            // Stopping the listener makes AcceptSocket throw, which ends the accept loop.
            if (listener != null) listener.Stop();
            // Closing each stream makes its pending read throw, and Serve's handler and finally
            // retire it.
            foreach (var stream in open) stream.Close();
        }

        private static string NewCode()
        {
            var bytes = new byte[4];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            // Four random bytes read as an unsigned number, reduced to 0–999999 and zero-padded:
            // 42 gives 000042, and 4294967295 gives 967295.
            return (BitConverter.ToUInt32(bytes, 0) % 1000000).ToString("000000");
        }

        private void Accept()
        {
            while (true)
            {
                NetworkStream stream;
                // The stream owns the socket, so closing the stream closes the connection too.
                try { stream = new NetworkStream(listener.AcceptSocket(), true); }
                catch (SocketException) { return; }
                catch (ObjectDisposedException) { return; }
                // Registered before serving starts, so Dispose can reach it.
                lock (gate) connections.Add(stream);
                new Thread(() => Serve(stream)) { IsBackground = true }.Start();
            }
        }

        private void Serve(NetworkStream stream)
        {
            try
            {
                // A refused handshake has already been answered with 403, and the finally below
                // closes the stream.
                if (!Handshake(stream)) return;
                // Text messages are handled one after another in arrival order; a close frame
                // makes ReadMessage return null and ends the loop.
                string message;
                while ((message = ReadMessage(stream)) != null) Receive(stream, message);
            }
            catch (Exception)
            {
                // A closed socket, a read error or a message that is not the web app's JSON ends
                // this connection only.
            }
            finally
            {
                bool wasPaired;
                lock (gate)
                {
                    // Only the end of the paired stream raises Disconnected; a denied, replaced or
                    // reset browser ends silently.
                    connections.Remove(stream);
                    wasPaired = paired == stream;
                    if (wasPaired) paired = null;
                }
                stream.Close();
                if (wasPaired) Disconnected?.Invoke();
            }
        }

        private bool Handshake(NetworkStream stream)
        {
            var request = new StringBuilder();
            // Reads one byte at a time up to the blank line that ends the headers, so no byte of
            // the first frame is consumed here.
            while (request.Length < 4 || request.ToString(request.Length - 4, 4) != "\r\n\r\n")
            {
                int value = stream.ReadByte();
                if (value < 0) throw new EndOfStreamException();
                request.Append((char)value);
            }
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Skip(1) drops the request line; header names compare case-insensitively, and a
            // repeated name keeps its last value.
            foreach (var line in request.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).Skip(1))
            {
                int colon = line.IndexOf(':');
                // Lines with nothing before the colon, or with no colon, are ignored.
                if (colon > 0) headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            string upgrade, key, origin;
            // Any https page may pair; a page served from this computer only with --local.
            if (!headers.TryGetValue("Upgrade", out upgrade) || !upgrade.Equals("websocket", StringComparison.OrdinalIgnoreCase)
                || !headers.TryGetValue("Sec-WebSocket-Key", out key) || !headers.TryGetValue("Origin", out origin)
                || !(origin.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || local && Regex.IsMatch(origin, @"^http://(localhost|127\.0\.0\.1)(:\d+)?$")))
            {
                Write(stream, Encoding.ASCII.GetBytes("HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
                return false;
            }
            string accept;
            // The accept value is the Base64 SHA-1 of the client's key joined to the protocol's
            // fixed GUID, which the browser recomputes to confirm the upgrade.
            using (var sha = SHA1.Create()) accept = Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            Write(stream, Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n"));
            return true;
        }

        /// <summary>Reads frames until a text message, answering pings and close frames; null on close.</summary>
        private static string ReadMessage(NetworkStream stream)
        {
            while (true)
            {
                var head = Read(stream, 2);
                // The low four bits of the first byte give the opcode, and the low seven bits of
                // the second give the length.
                int opcode = head[0] & 0x0F;
                long length = head[1] & 0x7F;
                // A length of 126 or 127 means the real length follows in 2 or 8 big-endian bytes:
                // 0x01 0x00 folds to 0 << 8 | 1 = 1, then 1 << 8 | 0 = 256.
                if (length >= 126) length = Read(stream, length == 126 ? 2 : 8).Aggregate(0L, (sum, part) => sum << 8 | part);
                // Browser frames set the mask bit and carry a four-byte key that is XORed over the
                // payload in turn.
                var mask = (head[1] & 0x80) != 0 ? Read(stream, 4) : null;
                var payload = Read(stream, length);
                if (mask != null) for (int i = 0; i < payload.Length; i++) payload[i] ^= mask[i % 4];
                // A close frame is echoed back with its payload before the connection ends.
                if (opcode == 0x8)
                {
                    Send(stream, 0x8, payload);
                    return null;
                }
                // Pings are answered with a pong of the same payload; pongs, binary and other
                // frames are read and dropped.
                if (opcode == 0x9) Send(stream, 0xA, payload);
                else if (opcode == 0x1) return Encoding.UTF8.GetString(payload);
            }
        }

        /// <summary>
        /// Loops because a single Read may return fewer bytes than asked; a count of 0 returns an
        /// empty array.
        /// </summary>
        private static byte[] Read(NetworkStream stream, long count)
        {
            var buffer = new byte[count];
            for (int done = 0, read; done < count; done += read)
                if ((read = stream.Read(buffer, done, buffer.Length - done)) == 0) throw new EndOfStreamException();
            return buffer;
        }

        private void Receive(NetworkStream stream, string text)
        {
            var serializer = new JavaScriptSerializer();
            // Text that is not a JSON object throws, which Serve treats as the end of this
            // connection.
            var message = serializer.Deserialize<Dictionary<string, object>>(text);
            object type, code;
            message.TryGetValue("type", out type);
            // Calling Equals on the literal matches only when type is that exact string, so a
            // missing or non-string type does nothing.
            if ("pair".Equals(type))
            {
                message.TryGetValue("code", out code);
                NetworkStream earlier = null;
                bool accepted;
                lock (gate)
                {
                    // Only a JSON string equal to Code matches; a number or a missing code is
                    // denied.
                    accepted = Code.Equals(code);
                    if (accepted)
                    {
                        // The swap happens under gate, so when two browsers pair at once exactly
                        // one ends up paired.
                        earlier = paired;
                        paired = stream;
                    }
                }
                if (!accepted)
                {
                    // The denial is sent before the close so the browser learns why.
                    Send(stream, 0x1, Encoding.UTF8.GetBytes("{\"type\":\"denied\"}"));
                    Close(stream);
                    return;
                }
                // The earlier browser is no longer the paired one, so its closing raises nothing.
                if (earlier != null && earlier != stream) Close(earlier);
                Send(stream, 0x1, Encoding.UTF8.GetBytes("{\"type\":\"paired\"}"));
                Paired?.Invoke();
            }
            else if ("snapshot".Equals(type) && paired == stream)
            {
                // The whole parsed dictionary is mapped onto Snapshot's properties.
                var snapshot = serializer.ConvertToType<Snapshot>(message);
                // Stamped on arrival so the time elapsed since then can be added to the position
                // and timer while playing.
                snapshot.Received = DateTime.UtcNow;
                Changed?.Invoke(snapshot);
            }
        }

        private static void Close(NetworkStream stream)
        {
            // Sending the close frame can fail on a broken or already closed stream; that failure
            // is ignored so the close below still happens.
            try { Send(stream, 0x8, new byte[0]); }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            stream.Close();
        }

        /// <summary>
        /// The first byte sets FIN together with the opcode, and no mask bit is set because server
        /// frames carry none.
        /// </summary>
        private static void Send(NetworkStream stream, int opcode, byte[] payload)
        {
            // The bridge's messages and pongs are all under 126 bytes, so a 7-bit length fits.
            Write(stream, new[] { (byte)(0x80 | opcode), (byte)payload.Length }.Concat(payload).ToArray());
        }

        private static void Write(NetworkStream stream, byte[] data)
        {
            // Another thread may close this browser or answer it at the same moment.
            lock (stream) stream.Write(data, 0, data.Length);
        }
    }
}
