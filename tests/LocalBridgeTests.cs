/*
 * Drives LocalBridge over real loopback sockets, with ClientWebSocket acting as the browser. Each
 * test builds its own bridge inside using, so disposing it frees the fixed port before the next
 * bridge binds. Connect, Send and Receive block for at most Wait. When an operation does not
 * finish in time, they fail the test through Assert.True, so a stuck bridge shows as a failure.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Renleno.DesktopLyrics.Tests
{
    public sealed class LocalBridgeTests
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

        private static ClientWebSocket Connect(string origin)
        {
            var browser = new ClientWebSocket();
            // A null origin adds no header here, which lets a test check that the bridge refuses
            // requests without one.
            if (origin != null) browser.Options.SetRequestHeader("Origin", origin);
            // A refused handshake makes the connect task fault, so Wait throws and the test's
            // ThrowsAny sees it.
            Assert.True(browser.ConnectAsync(new Uri("ws://127.0.0.1:43821/"), CancellationToken.None).Wait(Wait));
            return browser;
        }

        private static void Send(ClientWebSocket browser, string json)
        {
            Assert.True(browser.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(json)), WebSocketMessageType.Text, true, CancellationToken.None).Wait(Wait));
        }

        /// <summary>The next text message, or null when the bridge closed the connection.</summary>
        private static string Receive(ClientWebSocket browser)
        {
            // 1024 bytes holds any of the bridge's short replies in one receive.
            var buffer = new byte[1024];
            var received = browser.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
            Assert.True(received.Wait(Wait));
            // A close frame from the bridge reads as null, so tests can assert that the connection
            // ended.
            return received.Result.MessageType == WebSocketMessageType.Close ? null : Encoding.UTF8.GetString(buffer, 0, received.Result.Count);
        }

        private static ClientWebSocket Pair(string code)
        {
            // An https origin passes whether or not the bridge was built with local.
            var browser = Connect("https://lyrics.example");
            // Only the pair request is sent; callers read the reply themselves.
            Send(browser, "{\"type\":\"pair\",\"code\":\"" + code + "\"}");
            return browser;
        }

        [Fact]
        public void PairsThenPassesSnapshotsOnUntilTheBrowserCloses()
        {
            using (var bridge = new LocalBridge(false, null))
            {
                var paired = new ManualResetEventSlim();
                var changed = new ManualResetEventSlim();
                var disconnected = new ManualResetEventSlim();
                Snapshot snapshot = null;
                bridge.Paired += paired.Set;
                bridge.Changed += value => { snapshot = value; changed.Set(); };
                bridge.Disconnected += disconnected.Set;
                bridge.Start();
                // A bridge given a null code shows a freshly drawn six-digit code.
                Assert.Matches("^[0-9]{6}$", bridge.Code);
                var browser = Pair(bridge.Code);
                Assert.Equal("{\"type\":\"paired\"}", Receive(browser));
                Assert.True(paired.Wait(Wait));

                // Each JSON field should land on the matching Snapshot property, including the
                // nested lines list.
                Send(browser, "{\"type\":\"snapshot\",\"revision\":\"r1\",\"title\":\"Song\",\"artist\":\"Singer\",\"kind\":\"synced\",\"playing\":true,\"position\":1250.5,"
                    + "\"timerValue\":\"25:00\",\"timerLabel\":\"Focus\",\"message\":\"\",\"lines\":[{\"time\":0,\"text\":\"one\"},{\"time\":4000,\"text\":\"two\"}]}");
                Assert.True(changed.Wait(Wait));
                Assert.Equal("r1", snapshot.Revision);
                Assert.Equal("Song", snapshot.Title);
                Assert.Equal("Singer", snapshot.Artist);
                Assert.Equal("synced", snapshot.Kind);
                Assert.True(snapshot.Playing);
                Assert.Equal(1250.5, snapshot.Position);
                Assert.Equal("25:00", snapshot.TimerValue);
                Assert.Equal("Focus", snapshot.TimerLabel);
                Assert.Equal(2, snapshot.Lines.Count);
                Assert.Equal(4000, snapshot.Lines[1].Time);
                Assert.Equal("two", snapshot.Lines[1].Text);
                // Received is stamped by the bridge on arrival, not taken from the JSON.
                Assert.InRange((DateTime.UtcNow - snapshot.Received).TotalSeconds, 0, 5);

                // Nothing has closed yet, so an early Disconnected would show here.
                Assert.False(disconnected.IsSet);
                // The bridge echoes the close frame and its serving thread ends, which raises
                // Disconnected because this browser was the paired one.
                browser.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(Wait);
                Assert.True(disconnected.Wait(Wait));
            }
        }

        [Fact]
        public void WrongCodeIsDeniedAndSnapshotsBeforePairingAreIgnored()
        {
            using (var bridge = new LocalBridge(false, null))
            {
                bool paired = false, changed = false;
                bridge.Paired += () => paired = true;
                bridge.Changed += value => changed = true;
                bridge.Start();
                // The wrong code is chosen to differ from the bridge's, even when the bridge's own
                // code is 000000.
                var stranger = Pair(bridge.Code == "000000" ? "111111" : "000000");
                Assert.Equal("{\"type\":\"denied\"}", Receive(stranger));
                // After the denial the bridge closes the connection, so the next receive sees a
                // close.
                Assert.Null(Receive(stranger));
                Assert.False(paired);

                var browser = Connect("https://lyrics.example");
                // This browser is not yet paired, so the bridge must drop this snapshot.
                Send(browser, "{\"type\":\"snapshot\",\"title\":\"Early\"}");
                Send(browser, "{\"type\":\"pair\",\"code\":\"" + bridge.Code + "\"}");
                // Messages are handled in order, so the snapshot was seen before this answer.
                Assert.Equal("{\"type\":\"paired\"}", Receive(browser));
                Assert.False(changed);
            }
        }

        [Fact]
        public void OnlyHttpsOrWithLocalThisComputerMayConnect()
        {
            using (var bridge = new LocalBridge(false, null))
            {
                bridge.Start();
                // Without local, a plain http origin is refused even from localhost.
                Assert.ThrowsAny<Exception>(() => Connect("http://localhost:8000"));
                Assert.ThrowsAny<Exception>(() => Connect(null));
                Assert.Equal(WebSocketState.Open, Connect("https://lyrics.example").State);
            }
            // The first bridge was disposed, so this one can take the same port.
            using (var bridge = new LocalBridge(true, null))
            {
                bridge.Start();
                Assert.Equal(WebSocketState.Open, Connect("http://localhost:8000").State);
                // The origin pattern is anchored, so a host that only begins with localhost is
                // still refused.
                Assert.ThrowsAny<Exception>(() => Connect("http://localhost.example:8000"));
            }
        }

        [Fact]
        public void ResetPairingClosesThePairedBrowserAndRetiresTheCode()
        {
            using (var bridge = new LocalBridge(false, null))
            {
                int disconnects = 0;
                bridge.Disconnected += () => Interlocked.Increment(ref disconnects);
                bridge.Start();
                string old = bridge.Code;
                var browser = Pair(old);
                Assert.Equal("{\"type\":\"paired\"}", Receive(browser));

                // The reset clears the pairing before it closes the browser, so exactly one
                // Disconnected is raised.
                bridge.ResetPairing();
                Assert.NotEqual(old, bridge.Code);
                Assert.Null(Receive(browser));
                // The old code no longer pairs a new browser.
                Assert.Equal("{\"type\":\"denied\"}", Receive(Pair(old)));
                Assert.Equal(1, disconnects);
            }
        }

        [Fact]
        public void StartThrowsWhenThePortIsTaken()
        {
            // Holds the bridge's port so its Start cannot bind.
            var holder = new TcpListener(IPAddress.Loopback, 43821);
            holder.Start();
            try
            {
                using (var bridge = new LocalBridge(false, null)) Assert.Throws<SocketException>(() => bridge.Start());
            }
            finally
            {
                // Freed in finally so later tests can bind the port even if this one fails.
                holder.Stop();
            }
        }
    }
}
