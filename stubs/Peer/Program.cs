// Stand-in peer's command line: Peer PORT TEXT [HOST]. Joins the session at HOST (this machine by
// default) and PORT, opens a stream and sends TEXT, and prints what comes back, what arrives on the
// streams the session opens, and their closing.
using System;
using System.Threading;
using AutoLoader;

namespace Peer
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: Peer PORT TEXT [HOST]");
                return 2;
            }
            ALPeer peer = new ALPeer();
            CountdownEvent pending = new CountdownEvent(2);
            peer.NewIncomingStream += stream => new Thread(() =>
            {
                Console.WriteLine("incoming stream {0}: {1}", stream._StreamID, ALPeer.ReadText(stream));
            }).Start();
            peer.StreamClosing += stream =>
            {
                Console.WriteLine("stream {0} closed by the session", stream._StreamID);
                pending.Signal();
            };

            if (!peer.Connect(args.Length > 2 ? args[2] : "localhost", int.Parse(args[0])))
            {
                Console.Error.WriteLine("could not join the session");
                return 1;
            }
            Console.WriteLine("joined; session certificate: {0}", peer.SessionCertificate.Subject);
            Console.WriteLine(peer.WaitForCommand(ALPeer.HandshakeCommand, 10000) != null ? "handshake received" : "no handshake");
            peer.SendCommand(ALPeer.PasswordCommand, null);
            peer.StartPinging();
            if (!peer.OpenPayloadChannel())
            {
                Console.Error.WriteLine("payload channel refused");
                return 1;
            }
            Console.WriteLine("payload channel open");

            ALStream mine = peer.NewStreamWithName("peer");
            ALPeer.WriteText(mine, args[1]);
            Console.WriteLine("sent on stream {0}: {1}", mine._StreamID, args[1]);
            Console.WriteLine("answer: {0}", ALPeer.ReadText(mine));
            pending.Signal();

            if (!pending.Wait(30000))
                Console.Error.WriteLine("the session's stream did not close");
            peer.CloseStream(mine);
            Console.WriteLine("closed stream {0}", mine._StreamID);
            Thread.Sleep(1000);
            peer.Disconnect();
            return 0;
        }
    }
}
