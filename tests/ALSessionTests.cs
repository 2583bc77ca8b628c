/*
 * Tests ALSession end to end over localhost, with ALPeer as the remote side. xUnit builds a new
 * instance per test, so each test gets its own session with the password set and its events
 * hooked. Lifecycle events are recorded by name in _events, and WaitFor blocks until a name has
 * been recorded enough times or the time runs out. Start runs the server and finds its port
 * through DNS-SD browsing. Join connects a peer and by default authenticates and pings;
 * JoinWithPayloadChannel adds the muxed payload channel. Dispose stops the session before the
 * peers disconnect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using AutoLoader;
using Claunia.PropertyList;
using Peer;
using Xunit;

namespace Tests
{
    /// <summary>
    /// ALSession as a caller holds it, joined by the stand-in peer, found through DNS-SD.
    /// </summary>
    public class ALSessionTests : IDisposable
    {
        private const string Type = "_altest._tcp";
        private const string Password = "secret";
        private readonly ALSession _session = new ALSession(Type);
        private readonly List<string> _events = new List<string>();
        private readonly List<ALPeer> _peers = new List<ALPeer>();
        private X509Certificate _acceptedPeerCertificate;

        public ALSessionTests()
        {
            _session.Password = Password;
            _session.ALSessionShouldAcceptPeerCertificatesEvent += (s, local, peer) =>
            {
                // The first certificate's raw data is copied so tests can compare it after the
                // handler returns; returning true lets the peer in.
                _acceptedPeerCertificate = new X509Certificate(peer[0].GetRawCertData());
                return true;
            };
            _session.ALSessionIsActiveEvent += s => Record("active");
            _session.ALSessionInterruptedEvent += s => Record("interrupted");
            _session.ALSessionAuthenticationVersionMismatchEvent += s => Record("mismatch");
            _session.ALSessionStreamClosingEvent += (s, stream) => Record("closed " + stream._StreamID);
            // Each incoming stream is answered on a new thread with "answer to " and its text, so
            // the handler returns at once.
            _session.ALSessionNewIncomingStreamEvent += (s, stream) => new Thread(() =>
            {
                string text = ALPeer.ReadText(stream);
                ALPeer.WriteText(stream, "answer to " + text);
            }).Start();
        }

        public void Dispose()
        {
            // an interrupted session publishes itself again on the interrupting thread: let it finish
            if (WaitFor("interrupted", seconds: 0))
                Thread.Sleep(2000);
            // the session first: a peer leaving an active session interrupts it, which starts it again
            _session.StopServer();
            _peers.ForEach(p => p.Disconnect());
        }

        private void Record(string name)
        {
            lock (_events)
            {
                _events.Add(name);
                // PulseAll wakes every WaitFor waiting on the list, whatever name each one waits
                // for.
                Monitor.PulseAll(_events);
            }
        }

        /// <summary>
        /// Counts every record so far, since none is ever removed: after one "active",
        /// WaitFor("active", 2) waits for a second. With seconds 0 it only checks the list as it
        /// stands.
        /// </summary>
        private bool WaitFor(string name, int count = 1, int seconds = 10)
        {
            DateTime until = DateTime.Now.AddSeconds(seconds);
            lock (_events)
            {
                // Waits only the time left and rechecks after each pulse, since pulses come for
                // other names too.
                while (_events.Count(e => e == name) < count)
                    if (DateTime.Now >= until || !Monitor.Wait(_events, until - DateTime.Now))
                        return false;
                return true;
            }
        }

        /// <summary>Starts the session and finds its port the way a peer does, through DNS-SD.</summary>
        private int Start()
        {
            Assert.True(_session.StartServer());
            string[] lines = BonjourServerTests.Browse(Type, _session.Name, l => l.Length > 0);
            // Single fails unless browsing gives exactly one line; that line's ninth ';'-separated
            // field is taken as the port.
            return int.Parse(lines.Single().Split(';')[8]);
        }

        private ALPeer Join(int port, bool authenticate = true)
        {
            ALPeer peer = new ALPeer();
            // The peer is listed before Connect, so Dispose disconnects it even when the assert
            // below fails.
            _peers.Add(peer);
            Assert.True(peer.Connect("localhost", port));
            if (authenticate)
            {
                // Tests that pass false leave the peer unauthenticated and silent, with no
                // password and no pings.
                peer.SendCommand(ALPeer.PasswordCommand, Encoding.UTF8.GetBytes(Password));
                peer.StartPinging();
            }
            return peer;
        }

        private ALPeer JoinWithPayloadChannel()
        {
            ALPeer peer = Join(Start());
            Assert.True(peer.OpenPayloadChannel());
            return peer;
        }

        [Fact]
        public void StartServer_PublishesTxtRecord_SettingItUpdates_StopServerWithdraws()
        {
            Start();
            string line = BonjourServerTests.Browse(Type, _session.Name, l => l.Length > 0).Single();
            Assert.Contains("\"version=2\"", line);
            Assert.Contains("\"model=public.generic-pc\"", line);
            // a 2048-bit key in 128-byte chunks
            Assert.Contains("\"public-key-2=", line);
            Assert.DoesNotContain("\"public-key-3=", line);

            _session.TxtRecord = new Dictionary<string, object> { { "version", "9" } };
            Assert.Contains("\"version=9\"", BonjourServerTests.Browse(Type, _session.Name, l => l.Any(x => x.Contains("version=9"))).Single());

            _session.StopServer();
            Assert.Empty(BonjourServerTests.Browse(Type, _session.Name, l => l.Length == 0));
        }

        [Fact]
        public void PeerJoins_CertificatesBothWays_HandshakeSent_SessionActive()
        {
            // Even without the password, the session goes active and sends its handshake.
            ALPeer peer = Join(Start(), authenticate: false);
            Assert.True(WaitFor("active"));
            Assert.Equal(ALSSLProvider.SessionCertificate().GetRawCertData(), peer.SessionCertificate.GetRawCertData());
            Assert.NotNull(_acceptedPeerCertificate);
            // The session must see the peer's own certificate, not its own certificate echoed
            // back.
            Assert.NotEqual(peer.SessionCertificate.GetRawCertData(), _acceptedPeerCertificate.GetRawCertData());

            NSDictionary handshake = (NSDictionary)PropertyListParser.Parse(peer.WaitForCommand(ALPeer.HandshakeCommand, 5000));
            Assert.Equal(1, ((NSNumber)handshake["RemoteInterfaceType"]).ToInt());
            Assert.Empty((NSDictionary)handshake["InterfaceMap"]);
        }

        [Fact]
        public void ControlChannel_PingsComeAndBenchmarkComesBackUnchanged()
        {
            ALPeer peer = Join(Start());
            Assert.NotNull(peer.WaitForCommand(ALPeer.PingCommand, 5000));

            // The sample is 70000 bytes, more than 65535. Byte i is i*7 cut to 8 bits, so i = 37
            // gives 259, stored as 3.
            byte[] sample = Enumerable.Range(0, 70000).Select(i => (byte)(i * 7)).ToArray();
            Assert.True(peer.SendCommand(ALPeer.BenchmarkCommand, sample));
            Assert.Equal(sample, peer.WaitForCommand(ALPeer.BenchmarkCommand, 5000));
            Assert.True(peer.SendCommand(ALPeer.BenchmarkCommand, null));
            // A packet with no payload echoes as an empty array either way, since WaitForCommand
            // turns a null payload into one.
            Assert.Equal(new byte[0], peer.WaitForCommand(ALPeer.BenchmarkCommand, 5000));
            // One second with no version mismatch shows that the authenticated peer's commands
            // were accepted.
            Assert.False(WaitFor("mismatch", seconds: 1));
        }

        [Fact]
        public void PeerLeavingInTheMiddleOfABenchmark_InterruptsSession()
        {
            ALPeer peer = Join(Start());
            // a benchmark packet announcing 100 bytes, then 3 of them
            Assert.True(peer.SendRaw(new byte[] { 2, 0, 0, 0, 100, 0, 0, 0, 1, 2, 3 }));
            peer.Disconnect();
            Assert.True(WaitFor("interrupted", seconds: 30));
        }

        [Fact]
        public void CommandBeforePassword_EndsConnection_WithVersionMismatch()
        {
            ALPeer peer = Join(Start(), authenticate: false);
            peer.SendCommand(ALPeer.PingCommand, null);
            peer.SendCommand(ALPeer.BenchmarkCommand, new byte[] { 1, 2, 3 });
            Assert.True(WaitFor("mismatch"));
            // The peer's reader queues command -1 when the session closes the control connection.
            Assert.NotNull(peer.WaitForCommand(-1, 5000));
            // A zero timeout just checks the queue: the benchmark sent before the password got no
            // echo.
            Assert.Null(peer.WaitForCommand(ALPeer.BenchmarkCommand, 0));
        }

        [Fact]
        public void WrongPassword_EndsConnection_WithVersionMismatch()
        {
            ALPeer peer = Join(Start(), authenticate: false);
            peer.SendCommand(ALPeer.PasswordCommand, Encoding.UTF8.GetBytes("not the password"));
            Assert.True(WaitFor("mismatch"));
            Assert.NotNull(peer.WaitForCommand(-1, 5000));
        }

        [Fact]
        public void ClientFailingTheHandshake_SessionAcceptsTheNextPeer()
        {
            int port = Start();
            // A bare TCP connection is closed before TLS. The next Join is bounded at 15 s, so a
            // stuck session fails the test instead of hanging it.
            new TcpClient("localhost", port).Close();
            Assert.True(Task.Run(() => Join(port)).Wait(15000));
            Assert.True(WaitFor("active"));
        }

        [Fact]
        public void SilentPeer_InterruptsSession_WhichThenAcceptsANewPeer()
        {
            int port = Start();
            Join(port, authenticate: false);
            Assert.True(WaitFor("active"));
            Assert.False(WaitFor("interrupted", seconds: 15));
            // Together these put the silent peer's interruption between about 15 and 30 seconds
            // after it went active.
            Assert.True(WaitFor("interrupted", seconds: 15));

            Join(port);
            // Events are never cleared, so the new peer's activation is the second "active".
            Assert.True(WaitFor("active", 2));
        }

        [Fact]
        public void PayloadChannel_WrongCookie_IsRefused()
        {
            ALPeer peer = Join(Start());
            Assert.False(peer.OpenPayloadChannel("not the cookie"));
            // After a refused cookie the payload port takes no more connections, so the TcpClient
            // constructor throws.
            Assert.Throws<SocketException>(() => new TcpClient("localhost", peer.PayloadPort));
        }

        [Fact]
        public void Streams_PeerStreamReadAndAnswered_SessionStreamReachesPeer()
        {
            ALPeer peer = JoinWithPayloadChannel();
            var fromSession = new System.Collections.Concurrent.BlockingCollection<string>();
            // Streams the session opens arrive at the peer on this event; each is read on its own
            // thread and recorded as "id:text".
            peer.NewIncomingStream += stream => new Thread(() => fromSession.Add(stream._StreamID + ":" + ALPeer.ReadText(stream))).Start();

            ALStream mine = peer.NewStreamWithName("peer");
            Assert.True(ALPeer.WriteText(mine, "hello"));
            Assert.Equal("answer to hello", ALPeer.ReadText(mine));

            ALStream theirs = _session.NewStreamWithName("session");
            Assert.True(ALPeer.WriteText(theirs, "from the session"));
            Assert.True(fromSession.TryTake(out string received, 5000));
            Assert.Equal(theirs._StreamID + ":from the session", received);
        }

        [Fact]
        public void MuxerStalledOnAnotherConnection_DoesNotHoldUpTheSessionsStreams()
        {
            ALPeer peer = JoinWithPayloadChannel();
            // another muxer in this process, on a connection whose far end reads nothing
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Server.ReceiveBufferSize = 65536;
            listener.Start();
            using (TcpClient near = new TcpClient("localhost", ((IPEndPoint)listener.LocalEndpoint).Port) { SendBufferSize = 65536 })
            using (TcpClient far = listener.AcceptTcpClient())
            {
                // the slave's answer to the master's initializer: ids from 0x80000000 on
                far.GetStream().Write(new byte[] { 0, 0, 0, 0, 0x80, 0, 0, 0 }, 0, 8);
                ALNoSecurityProvider medium = new ALNoSecurityProvider();
                medium.InitializeSecurityOnStream(near.GetStream(), ALSecurityRole.ALSecurityRoleServer);
                ALStreamMuxer stalled = new ALStreamMuxer(medium);
                Assert.True(stalled.StartAsMaster(true));
                // 4 << 20 is 4,194,304 bytes, far beyond the 64 KiB buffers set above, so the
                // unread far end leaves the stalled muxer's socket full.
                byte[] large = new byte[4 << 20];
                Assert.True(stalled.NewStreamWithName("stalled").WriteData(ref large));
                // The pause gives the stalled muxer time to fill those buffers before the
                // session's stream is tried.
                Thread.Sleep(1000);

                ALStream mine = peer.NewStreamWithName("peer");
                ALPeer.WriteText(mine, "hello");
                Task<string> answer = Task.Run(() => ALPeer.ReadText(mine));
                // Reading in a task bounds the wait at 5 s, so a held-up stream fails the test
                // instead of hanging it.
                Assert.True(answer.Wait(5000));
                Assert.Equal("answer to hello", answer.Result);
            }
            listener.Stop();
        }

        [Fact]
        public void CloseStream_ReachesPeer_AndPeerCloseRaisesStreamClosing()
        {
            ALPeer peer = JoinWithPayloadChannel();
            var closedAtPeer = new System.Collections.Concurrent.BlockingCollection<uint>();
            peer.StreamClosing += stream => closedAtPeer.Add(stream._StreamID);

            ALStream theirs = _session.NewStreamWithName("session");
            ALPeer.WriteText(theirs, "bye");
            _session.CloseStream(theirs);
            Assert.True(closedAtPeer.TryTake(out uint closedId, 5000));
            // The session's close reaches the peer as StreamClosing with the same stream id.
            Assert.Equal(theirs._StreamID, closedId);

            ALStream mine = peer.NewStreamWithName("peer");
            ALPeer.WriteText(mine, "hello");
            Assert.Equal("answer to hello", ALPeer.ReadText(mine));
            peer.CloseStream(mine);
            // The peer's close raises the session's stream-closing event, recorded as "closed"
            // plus the id.
            Assert.True(WaitFor("closed " + mine._StreamID));

            // neither side answered a close with one of its own: the muxers are still up
            Assert.False(WaitFor("interrupted", seconds: 1));
            Assert.False(closedAtPeer.TryTake(out closedId, 0));
        }

        [Fact]
        public void PeerStreamIdInSessionsOwnRange_InterruptsSession()
        {
            ALPeer peer = JoinWithPayloadChannel();
            // a data chunk header (command, stream id, size, in network order) for stream 5, one of the session's ids
            byte[] chunk = { 0, 0, 0, 0, 5, 0, 0, 0, 1, 42 };
            // The chunk bypasses the peer's muxer and goes straight through the payload channel's
            // TLS provider.
            Assert.True(peer.PayloadSecurity.WriteData(ref chunk));
            Assert.True(WaitFor("interrupted"));
        }
    }
}
