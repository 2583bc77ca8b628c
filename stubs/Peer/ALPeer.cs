// Stand-in for the remote peer program, which can't be had here. It joins an ALSession the way
// that program does: TLS with a certificate of its own and the acknowledgement, the control channel
// on the plain connection (password, pings), the payload channel with its cookie, and the
// project's ALStreamMuxer as slave.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using AutoLoader;
using Claunia.PropertyList;
using SMNativeUtils;

namespace Peer
{
    /// <summary>
    /// The client side of ALSSLProvider: TLS with the peer's own certificate, then the acknowledgement.
    /// </summary>
    class PeerSSLProvider : ALNoSecurityProvider
    {
        const uint Acknowledgement = 0xBEEFFEED;
        readonly X509Certificate2 _certificate;
        public X509Certificate RemoteCertificate;

        public PeerSSLProvider(X509Certificate2 certificate)
        {
            _certificate = certificate;
        }

        public override bool InitializeSecurityOnStream(Stream stream, ALSecurityRole role)
        {
            SslStream ssl = new SslStream(stream, true, (s, cert, chain, errors) => cert != null && (RemoteCertificate = new X509Certificate(cert.GetRawCertData())) != null,
                                          (s, host, local, remote, issuers) => _certificate);
            try
            {
                ssl.AuthenticateAsClient("ALSession", new X509CertificateCollection { _certificate }, SslProtocols.Tls, false);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("TLS failed: {0}", e.Message);
                return false;
            }
            base.InitializeSecurityOnStream(ssl, role);

            // the session sends its acknowledgement first; reading it before sending ours keeps
            // the session's plain control bytes out of the TLS stream's buffer
            byte[] ack = new byte[4];
            if (!ReadData(ref ack, 4) || BitConverter.ToUInt32(ack, 0) != Acknowledgement)
                return false;
            ack = BitConverter.GetBytes(Acknowledgement);
            return WriteData(ref ack);
        }
    }

    public class ALPeer
    {
        public const int PingCommand = 1, BenchmarkCommand = 2, OpenPayloadChannelCommand = 3,
                         RSVPPayloadChannelCommand = 4, HandshakeCommand = 5, PasswordCommand = 6;
        const int PingInterval = 3;

        public event Action<ALStream> NewIncomingStream;
        public event Action<ALStream> StreamClosing;

        readonly X509Certificate2 _certificate;
        TcpClient _control;
        ALStream _controlStream;
        readonly object _controlWriteLock = new object();
        readonly List<KeyValuePair<int, byte[]>> _received = new List<KeyValuePair<int, byte[]>>();
        TcpClient _payload;
        ALStreamMuxer _muxer;

        public X509Certificate SessionCertificate { get; private set; }
        public ISecurityProvider PayloadSecurity { get; private set; }
        public int PayloadPort { get; private set; }

        public ALPeer()
        {
            SMCertificateData data = SMNativeUtilities.GeneratedCertificate();
            RSA key = RSA.Create();
            key.ImportParameters(data.KeyParams);
            _certificate = new X509Certificate2(data.X509Bytes).CopyWithPrivateKey(key);
        }

        /// <summary>
        /// TLS and acknowledgement, then the control channel on the plain connection; true once the
        /// session's first control packet has come.
        /// </summary>
        public bool Connect(string host, int port)
        {
            _control = new TcpClient(host, port);
            PeerSSLProvider ssl = new PeerSSLProvider(_certificate);
            if (!ssl.InitializeSecurityOnStream(_control.GetStream(), ALSecurityRole.ALSecurityRoleClient))
                return false;
            SessionCertificate = ssl.RemoteCertificate;
            // the control channel, as ALConnection runs it: a direct stream on the plain connection
            _controlStream = new ALStream(0, "Peer control stream", _control.GetStream());
            new Thread(_ReadControl) { IsBackground = true }.Start();
            lock (_received)
                return _received.Count > 0 || Monitor.Wait(_received, 10000);
        }

        public bool SendCommand(int command, byte[] payload)
        {
            byte[] packet = new byte[8 + (payload == null ? 0 : payload.Length)];
            BitConverter.GetBytes((uint)command).CopyTo(packet, 0);
            BitConverter.GetBytes((uint)(packet.Length - 8)).CopyTo(packet, 4);
            payload?.CopyTo(packet, 8);
            return SendRaw(packet);
        }

        /// <summary>Bytes on the control channel as they are, such as a packet cut short.</summary>
        public bool SendRaw(byte[] bytes)
        {
            lock (_controlWriteLock)
                return _controlStream.WriteData(ref bytes, 0, bytes.Length, false);
        }

        public void StartPinging()
        {
            new Thread(() => { while (SendCommand(PingCommand, null)) Thread.Sleep(PingInterval * 1000); }) { IsBackground = true }.Start();
        }

        void _ReadControl()
        {
            byte[] header;
            while ((header = _controlStream.ReadDataOfLength(8)) != null)
            {
                byte[] payload = _controlStream.ReadDataOfLength((int)BitConverter.ToUInt32(header, 4));
                if (payload == null)
                    break;
                lock (_received)
                {
                    _received.Add(new KeyValuePair<int, byte[]>((int)BitConverter.ToUInt32(header, 0), payload));
                    Monitor.PulseAll(_received);
                }
            }
            lock (_received)
            {
                _received.Add(new KeyValuePair<int, byte[]>(-1, null));
                Monitor.PulseAll(_received);
            }
        }

        /// <summary>
        /// The payload of the first control command of this kind from the session; null when none
        /// comes in time. Command -1 is the control connection's end.
        /// </summary>
        public byte[] WaitForCommand(int command, int timeoutMilliseconds)
        {
            DateTime until = DateTime.Now.AddMilliseconds(timeoutMilliseconds);
            lock (_received)
            {
                while (true)
                {
                    int index = _received.FindIndex(p => p.Key == command);
                    if (index >= 0)
                    {
                        byte[] payload = _received[index].Value;
                        _received.RemoveAt(index);
                        return payload ?? new byte[0];
                    }
                    TimeSpan left = until - DateTime.Now;
                    if (left <= TimeSpan.Zero || !Monitor.Wait(_received, left))
                        return null;
                }
            }
        }

        /// <summary>
        /// Asks for the payload channel, connects to the port the RSVP names with its cookie (or the
        /// one given), runs TLS and the acknowledgement, and starts the muxer as slave.
        /// </summary>
        public bool OpenPayloadChannel(string cookie = null)
        {
            SendCommand(OpenPayloadChannelCommand, null);
            byte[] rsvp = WaitForCommand(RSVPPayloadChannelCommand, 10000);
            if (rsvp == null)
                return false;
            NSDictionary plist = (NSDictionary)PropertyListParser.Parse(rsvp);
            PayloadPort = ((NSNumber)plist["Port"]).ToInt();
            byte[] cookieBytes = Encoding.UTF8.GetBytes(cookie ?? ((NSString)plist["Validate"]).Content);

            _payload = new TcpClient(((System.Net.IPEndPoint)_control.Client.RemoteEndPoint).Address.ToString(), PayloadPort);
            _payload.ReceiveTimeout = 5000;
            NetworkStream stream = _payload.GetStream();
            stream.Write(BitConverter.GetBytes((ulong)cookieBytes.Length), 0, 8);
            stream.Write(cookieBytes, 0, cookieBytes.Length);

            PeerSSLProvider ssl = new PeerSSLProvider(_certificate);
            if (!ssl.InitializeSecurityOnStream(stream, ALSecurityRole.ALSecurityRoleClient))
                return false;
            _payload.ReceiveTimeout = 0;
            PayloadSecurity = ssl;

            _muxer = new ALStreamMuxer(ssl);
            _muxer.ALStreamMuxerNewIncomingStreamEvent += (m, s) => NewIncomingStream?.Invoke(s);
            _muxer.ALStreamMuxerStreamClosingEvent += (m, s) => StreamClosing?.Invoke(s);
            return _muxer.StartAsMaster(false);
        }

        public ALStream NewStreamWithName(string name)
        {
            return _muxer.NewStreamWithName(name);
        }

        public void CloseStream(ALStream stream)
        {
            _muxer.RemoveStream(stream);
        }

        public void Disconnect()
        {
            _muxer?._SelfDestruct();
            _payload?.Close();
            _control?.Close();
        }

        /// <summary>
        /// One text message on a stream: its UTF-8 length (4 bytes), then the text.
        /// </summary>
        public static bool WriteText(ALStream stream, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            byte[] message = new byte[4 + bytes.Length];
            BitConverter.GetBytes(bytes.Length).CopyTo(message, 0);
            bytes.CopyTo(message, 4);
            return stream.WriteData(ref message);
        }

        public static string ReadText(ALStream stream)
        {
            byte[] length = stream.ReadDataOfLength(4);
            byte[] bytes = length == null ? null : stream.ReadDataOfLength(BitConverter.ToInt32(length, 0));
            return bytes == null ? null : Encoding.UTF8.GetString(bytes);
        }
    }
}
