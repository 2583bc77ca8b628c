/*
 * Runs one peer connection over an already-open stream. StartWithTimeout has the security provider
 * secure the stream, then InitializeControlStream wraps it as control stream 0, sends a handshake
 * and starts ping, monitor and watchdog threads. Every control write goes through
 * _controlWriteLock, so each command's 8-byte header and payload are written back to back. The
 * monitor reads and dispatches commands, and an open-payload-channel command sets up a second
 * socket with a multiplexer whose stream events are forwarded to observers. Destroy closes the
 * streams and nulls _controlStream, which is the condition the ping and watchdog loops poll to
 * stop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Net.NetworkInformation;
using System.Text;

using BelveDex;
using SMNativeLib;
using SMUtilities;

namespace AutoLoader
{
    public class ALConnection
    {
		/// <summary>
		/// Raised from the muxer's new-stream callback; that callback throws when nobody has
		/// subscribed.
		/// </summary>
		public delegate void ALConnectionNewIncomingStreamHandler(ALConnection connection, ALStream stream);
        public event ALConnectionNewIncomingStreamHandler ALConnectionNewIncomingStreamEvent;
        public delegate void ALConnectionStreamClosingHandler(ALConnection connection, ALStream stream);
        public event ALConnectionStreamClosingHandler ALConnectionStreamClosingEvent;
        /// <summary>
        /// Raised by the watchdog or the muxer-interrupted path, whichever first sets
        /// _hasDisconnected under lock(this), and only after Destroy has run.
        /// </summary>
        public delegate void ALConnectionInterruptedHandler(ALConnection connection);
        public event ALConnectionInterruptedHandler ALConnectionInterruptedEvent;
        /// <summary>
        /// Raised by the control monitor when an unauthorized peer sends anything but a ping or
        /// password command, or sends a wrong password; with no subscriber the monitor thread
        /// throws.
        /// </summary>
        public delegate void ALConnectionAuthenticationVersionMismatchHandler(ALConnection connection);
        public event ALConnectionAuthenticationVersionMismatchHandler ALConnectionAuthenticationVersionMismatchEvent;
		
        /// <summary>
        /// Chooses the server or client security role in StartWithTimeout.
        /// </summary>
        private bool _isServer = false;
        private ALSession _session = null;
        private ISecurityProvider _securityProvider = null;

        private ALStreamMuxer _muxer = null;
        private Stream _connectionStream = null;
        private string _logDescription; // i.e., "::1:65115"

        private ALStream _controlStream = null;
        /// <summary>
        /// ID 0 is reserved for control traffic, which runs directly on _connectionStream, not
        /// through the payload muxer.
        /// </summary>
        private const uint ALConnectionControlStreamID = 0;

        /// <summary>
        /// These integers are what gets written into controlCommandID and compared on receipt, so
        /// they must match the peer's numbering.
        /// </summary>
        private enum ALStreamControlCommand : int
        {
            ALStreamControlPingCommand = 1,
            ALStreamControlBenchmarkCommand = 2,
            ALStreamControlOpenPayloadChannelCommand = 3,
            ALStreamControlRSVPPayloadChannelCommand = 4,
            ALStreamControlHandshakeCommand = 5,
            ALStreamControlPasswordCommand = 6,
        };
        /// <summary>
        /// Seconds _ControlPing sleeps between pings.
        /// </summary>
        private const int ALPingInterval = 3;
        /// <summary>
        /// Seconds without a received ping or benchmark after which the watchdog destroys the
        /// connection.
        /// </summary>
        private const int ALPingTimeout = 20;
        /// <summary>
        /// Largest payload size, in bytes, the reader accepts before a password command; a larger
        /// header ends the monitor loop before any payload is read.
        /// </summary>
        private const uint ALUnauthorizedPayloadMax = 1024;
        /// <summary>
        /// Lets only the first of the watchdog and muxer-interrupted paths destroy and notify; read
        /// and set under lock(this).
        /// </summary>
        private bool _hasDisconnected = false;
        /// <summary>
        /// Time of the last received ping or benchmark; the watchdog measures idleness from it.
        /// </summary>
        private DateTime _lastTickle = DateTime.Now;
        private const string ALControlHandshakeRemoteInterfaceTypeKey = "RemoteInterfaceType";
        private const string ALControlHandshakeInterfaceMapKey = "InterfaceMap";

        /// <summary>
        /// True from reading a benchmark header until that command is handled or its payload read
        /// fails; while set, the watchdog skips its timeout check, so a slow sample upload isn't
        /// treated as silence.
        /// </summary>
        private bool _sampling = false;
        /// <summary>
        /// Throughput of the last benchmark in MiB per second, returned by Sample.
        /// </summary>
        private double _sample = 0.0;

        /// <summary>
        /// Becomes true when the monitor accepts a password command. Until then only ping and
        /// password commands pass and payloads are capped at ALUnauthorizedPayloadMax. With a null
        /// session password any password payload is accepted, but a password command is still
        /// needed.
        /// </summary>
        private bool _connectionAuthorized = false;

        /// <summary>
        /// Header of every control command: two 32-bit unsigned fields with Pack=1, so 8 bytes in
        /// native byte order, followed by commandPayloadSize bytes of payload.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1)]
        private struct ALStreamControlPacket
        {
            public uint controlCommandID;
            public uint commandPayloadSize;
        };

        /// <summary>
        /// AutoReset event used as a mutex shared by the ping, monitor, handshake and
        /// payload-channel threads: WaitOne takes it and Set releases it.
        /// </summary>
        private EventWaitHandle _controlWriteLock;

        private TcpListener _payloadChannelTcpListener = null;
        private ISecurityProvider _payloadSecurityProvider = null;
        /// <summary>
        /// Fresh GUID string the client must send back on the payload socket before the socket is
        /// secured and muxed.
        /// </summary>
        private string _payloadConnectionValidation = null;

        /// <summary>
        /// Keys of the RSVP plist telling the peer which port to connect to and which cookie to
        /// send.
        /// </summary>
        private const string ALControlPayloadBringupPortKey = "Port";
        private const string ALControlPayloadBringupValidateKey = "Validate";

        /// <summary>
        /// Only stores the arguments; the stream is not touched until StartWithTimeout.
        /// </summary>
        public ALConnection(Stream stream, ALSession session, ISecurityProvider securityProvider, bool asServer, string logDescription)
        {
            _connectionStream = stream;
            _session = session;
            _securityProvider = securityProvider;
            _isServer = asServer;
            _logDescription = logDescription;
        }

        /// <summary>
        /// On a failed security setup the stream is closed and false is returned. On success the
        /// control threads are already running and the handshake has been attempted; the
        /// handshake's own result is not reported.
        /// </summary>
        public bool StartWithTimeout(bool timeout)
        {
            SMLogging.Log("ALConnection: starting");

            if (!_securityProvider.InitializeSecurityOnStream(_connectionStream, _isServer ? ALSecurityRole.ALSecurityRoleServer : ALSecurityRole.ALSecurityRoleClient))
            {
                SMLogging.Log("Security provider {0} did not initialize", _securityProvider);
                _connectionStream.Close();
                return false;
            }

            InitializeControlStream();

            return true;
        }

        private void InitializeControlStream()
        {
            if (_controlStream == null)
            {
                // initialize control stream
                string streamName = string.Format("{0}-ControlStream", _logDescription);
                // Only the first call creates the control stream and its write lock; every call
                // still resets the activity clock, starts new ping, monitor and watchdog threads
                // and sends a handshake.
                _controlStream = new ALStream(ALConnectionControlStreamID, streamName, _connectionStream);
                _controlStream.Mode = ALStreamMode.ALStreamModeDirect;

                SMLogging.Log("{0}: Initializing control stream: {1}", this, _controlStream);

                // Created unsignaled and then Set, so the first writer passes; AutoReset lets one
                // waiter through per Set.
                _controlWriteLock = new EventWaitHandle(false, EventResetMode.AutoReset);
                _controlWriteLock.Set();
            }

            // Activity is registered before the watchdog starts; otherwise a _lastTickle from
            // construction time could trip the timeout at once.
            _RegisterActivity();
            _StartControlPing();
            _StartControlMonitor();
            _StartControlWatchdog();

            // The handshake uses the same locked write path as the pings, so its bytes can't
            // interleave with the first ping.
            _RespondToHandshake();
        }

        private void _RegisterActivity()
        {
            _lastTickle = DateTime.Now;
        }

        private void _StartControlPing()
        {
            ParameterizedThreadStart controlPingStart = new ParameterizedThreadStart(_ControlPing);
            // Threads created this way are foreground threads, so they keep the process alive
            // until their loops end.
            Thread controlPingThread = new Thread(controlPingStart);
            controlPingThread.Name = string.Format("Ping {0}", this);
            controlPingThread.Start(_controlStream);
        }

        /// <summary>
        /// Loops until Destroy nulls _controlStream. A failed write is only logged; a dead peer is
        /// noticed by the monitor's read and the watchdog's timeout.
        /// </summary>
        private void _ControlPing(object obj)
        {
            while (_controlStream != null)
            {
                if (_WriteCommandToControl(ALStreamControlCommand.ALStreamControlPingCommand, null))
                {
                    SMLogging.LogV("Ping...");
                }
                else
                {
                    SMLogging.Log("Failed to send ping!");
                }

                // Sleeps after each attempt, so this thread can notice Destroy up to 3 seconds
                // late.
                Thread.Sleep(ALPingInterval * 1000);
            }

            SMLogging.Log("Control ping exiting...");
        }

        /// <summary>
        /// Writes the header and then, when there is one, the payload, all while holding
        /// _controlWriteLock. Example: a 3-byte payload sends header {command, 3} followed by the 3
        /// bytes, and a null or empty payload sends the header alone. Returns false if the stream
        /// is gone or a write fails; the payload is not sent when the header write fails.
        /// </summary>
        private bool _WriteCommandToControl(ALStreamControlCommand command, byte[] payload)
        {
            bool writeSuccess = false;

            ALStreamControlPacket packet = new ALStreamControlPacket();
            packet.controlCommandID = (uint)command;

            if (payload != null)
            {
                // An empty array gives size 0, so no payload bytes are written.
                packet.commandPayloadSize = (uint)payload.Length;
            }
            else
            {
                packet.commandPayloadSize = 0;
            }

            _controlWriteLock.WaitOne();

            byte[] packetAsBytes = _ControlPacketToByteArray(packet);

            // Destroy may have cleared the control stream since the caller looked
            ALStream controlStream = _controlStream;
            // The local copy keeps the null check and both writes on the same stream object even
            // if the field changes in between.
            writeSuccess = controlStream != null && controlStream.WriteData(ref packetAsBytes, 0, packetAsBytes.Length, false);

            if (writeSuccess && packet.commandPayloadSize > 0)
            {
                writeSuccess = controlStream.WriteData(ref payload, 0, payload.Length, false);
            }

            _controlWriteLock.Set();

            return writeSuccess;
        }

        private void _StartControlMonitor()
        {
            ParameterizedThreadStart controlMonitorStart = new ParameterizedThreadStart(_ControlMonitor);
            Thread controlMonitorThread = new Thread(controlMonitorStart);
            controlMonitorThread.Name = string.Format("Control Monitor {0}", this);
            controlMonitorThread.Start(_controlStream);
        }

        /// <summary>
        /// Reads commands until _ReadCommandFromControl returns false (closed stream, short read,
        /// oversized unauthorized payload or failed payload read). It applies the authorization
        /// gate first, then dispatches. Leaving the loop raises no event itself; unless Destroy has
        /// run, the watchdog later sees no activity.
        /// </summary>
        private void _ControlMonitor(object obj)
        {
            ALStreamControlCommand command = ALStreamControlCommand.ALStreamControlPingCommand;
            byte[] payload = null;

            while (_ReadCommandFromControl(out command, out payload))
            {
                // check for sanity under ALNP version 2

                if (!_connectionAuthorized)
                {
                    // if the connection isn't authorized --- because the server is in password-protected mode and the
                    // client hasn't logged in yet --- only a ping and a password command
                    // are acceptable.  If we get anything else, or a password other than the session's, we disconnect.

                    bool wrongPassword = command == ALStreamControlCommand.ALStreamControlPasswordCommand &&
                                         _session.Password != null && !_session.Password.Equals(Encoding.UTF8.GetString(payload));

                    // A password counts as wrong only when the session has one and the UTF-8
                    // payload differs under an ordinal, case-sensitive comparison. Anything other
                    // than a ping or password, or a wrong password, ends the connection here.
                    if ((command != ALStreamControlCommand.ALStreamControlPingCommand &&
                         command != ALStreamControlCommand.ALStreamControlPasswordCommand) || wrongPassword)
                    {
                        SMLogging.Log("{0} - Received control command when the connection hasn't been authorized", this);
                    
                        // the old Autoloader reported "version mismatch" when passwords mismatch, so we do the same here
                           // because its "bad authentication" isn't quite true (it's really "not-yet authentication.")

                        Destroy();

                        // Observers are told only after Destroy has closed the streams; with no
                        // subscriber this throws on the monitor thread and the break below is not
                        // reached.
                        if (ALConnectionAuthenticationVersionMismatchEvent != null)
                        {
                            ALConnectionAuthenticationVersionMismatchEvent(this);
                        }
                        else
                        {
                            throw new Exception("ALConnection has no authentication version mismatch observers");
                        }

                        break;
                    }

                }

                switch (command)
                {
                    // A received ping resets the watchdog clock; this side's own pings are sent
                    // separately by _ControlPing.
                    case ALStreamControlCommand.ALStreamControlPingCommand:
                        SMLogging.Log("{0} - Pong on {1}", this, _controlStream);
                        _RegisterActivity();
                        break;

                    // Echoes the sample payload back unchanged as a benchmark command, then clears
                    // _sampling so the watchdog resumes checking; the throughput was already
                    // computed while reading.
                    case ALStreamControlCommand.ALStreamControlBenchmarkCommand:
                        SMLogging.Log("{0}: Received sample of length {1} from client", this, payload.Length);
                        
                        if (_WriteCommandToControl(ALStreamControlCommand.ALStreamControlBenchmarkCommand, payload))
                        {
                            SMLogging.Log("{0}: Returned sample to client", this);
                        }
                        else
                        {
                            SMLogging.Log("{0}: Failed to return sample to client", this);
                        }

                        _RegisterActivity();

                        _sampling = false;
                        break;

                    // Setup blocks on accepting a socket, so it runs on its own thread and the
                    // monitor keeps reading pings.
                    case ALStreamControlCommand.ALStreamControlOpenPayloadChannelCommand:
                        ParameterizedThreadStart openPayloadChannelStart = new ParameterizedThreadStart(_OpenPayloadChannel);
                        Thread openPayloadChannelThread = new Thread(openPayloadChannelStart);
                        openPayloadChannelThread.Name = string.Format("Open Payload Channel {0}", this);
                        openPayloadChannelThread.Start(_controlStream);
                        break;

                    // Getting here means the gate above passed: the password matched, or no
                    // session password is set.
                    case ALStreamControlCommand.ALStreamControlPasswordCommand:
                        _connectionAuthorized = true;
                        break;

                    case ALStreamControlCommand.ALStreamControlRSVPPayloadChannelCommand:
                    case ALStreamControlCommand.ALStreamControlHandshakeCommand:
                        // clients shouldn't receive these, so that would be suspicious
                        break;

                    // Unknown IDs are logged and ignored; their payload was already consumed, so
                    // the next read starts at the next header.
                    default:
                        SMLogging.Log("Received unknown control command: {0}", command);
                        break;
                }
            }

            SMLogging.Log("{0}: Control monitor exiting...", this);
        }

        /// <summary>
        /// Sends a plist with an empty interface map and a remote interface type of 1. Returns
        /// false without writing if serialization yields null.
        /// </summary>
        private bool _RespondToHandshake()
        {
            const int remoteInterfaceType = 1;

            Dictionary<string,object> handshakeDict = new Dictionary<string,object>();
            handshakeDict[ALControlHandshakeInterfaceMapKey] = new Dictionary<string,object>();
            handshakeDict[ALControlHandshakeRemoteInterfaceTypeKey] = remoteInterfaceType;

            byte[] payload = PListSerialization.SerializeToBytes(handshakeDict, false);
            if (payload == null)
            {
                SMLogging.Log("Failed to serialize local address/if map!");
                return false;
            }

            return _WriteCommandToControl(ALStreamControlCommand.ALStreamControlHandshakeCommand, payload);
        }

        /// <summary>
        /// Reads one command: the 8-byte header, then exactly commandPayloadSize bytes. On a failed
        /// or empty header read, an unauthorized size over 1024, or a failed payload read, it
        /// returns false with a ping command and a null payload, and the caller treats that as end
        /// of stream. For a benchmark it also times the payload read into _sample.
        /// </summary>
        private bool _ReadCommandFromControl(out ALStreamControlCommand command, out byte[] payload)
        {
            ALStreamControlPacket packet = new ALStreamControlPacket();

            byte[] packetData = null;
            try
            {
                // Exceptions, including the null reference once Destroy has cleared
                // _controlStream, are handled like end of stream.
                packetData = _controlStream.ReadDataOfLength(Marshal.SizeOf(packet)); 
            }
            catch (Exception e)
            {
                packetData = null;
            }
            
            if (packetData == null || packetData.Length == 0)
            {
                command = ALStreamControlCommand.ALStreamControlPingCommand;
                payload = null;
                return false;
            }

            packet = _ByteArrayToControlPacket(packetData);

            // before the password only a ping and a password are taken: a larger payload is not read
            if (!_connectionAuthorized && packet.commandPayloadSize > ALUnauthorizedPayloadMax)
            {
                // Nothing more is read, so the monitor loop ends without consuming the oversized
                // payload.
                SMLogging.Log("{0} - Payload of {1} bytes before the connection was authorized", this, packet.commandPayloadSize);
                command = ALStreamControlCommand.ALStreamControlPingCommand;
                payload = null;
                return false;
            }

            // Taken after the header and before the payload read, so the benchmark rate covers
            // only the payload transfer.
            DateTime commandReceivedAt = DateTime.Now;

            if (packet.controlCommandID == (uint)ALStreamControlCommand.ALStreamControlBenchmarkCommand)
            {
                // Set before the payload read so the watchdog doesn't time out during a large
                // sample.
                _sampling = true;
            }

            command = (ALStreamControlCommand)packet.controlCommandID;

            // Zero-size commands get an empty array, not null.
            byte[] commandPayload = new byte[0];

            if (packet.commandPayloadSize > 0)
            {
                commandPayload = new byte[packet.commandPayloadSize];
                commandPayload = _controlStream.ReadDataOfLength((int)packet.commandPayloadSize);

                if (commandPayload == null || commandPayload.Length == 0)
                {
                    // no sample is coming any more: let the watchdog time the connection out
                    _sampling = false;
                    payload = null;
                    return false;
                }
            }

            payload = commandPayload;

            if (packet.controlCommandID == (uint)ALStreamControlCommand.ALStreamControlBenchmarkCommand)
            {
                // Example: a 2,097,152-byte sample read in 0.5 s gives 2097152 / 1024 / 1024 / 0.5
                // = 4.0. A read measured as zero seconds divides by zero and yields infinity for a
                // double.
                _sample = packet.commandPayloadSize / 1024.0 / 1024.0 / (DateTime.Now - commandReceivedAt).TotalSeconds;
            }

            return true;
        }

        /// <summary>
        /// Copies the struct through unmanaged memory in its native layout; with Pack=1 this is
        /// exactly 8 bytes, command ID first.
        /// </summary>
        private byte[] _ControlPacketToByteArray(ALStreamControlPacket packet)
        {
            int size = Marshal.SizeOf(packet);

            byte[] byteArray = new byte[size];

            IntPtr packetPointer = Marshal.AllocHGlobal(size);
            Marshal.StructureToPtr(packet, packetPointer, true);
            Marshal.Copy(packetPointer, byteArray, 0, size);
            Marshal.FreeHGlobal(packetPointer);

            return byteArray;
        }

        /// <summary>
        /// Does the reverse of _ControlPacketToByteArray and copies the first 8 bytes; an array
        /// shorter than that makes Marshal.Copy throw.
        /// </summary>
        private ALStreamControlPacket _ByteArrayToControlPacket(byte[] bytes)
        {
            ALStreamControlPacket packet = new ALStreamControlPacket();

            int size = Marshal.SizeOf(packet);

            IntPtr packetPointer = Marshal.AllocHGlobal(size);
            Marshal.Copy(bytes, 0, packetPointer, size);
            packet = (ALStreamControlPacket)Marshal.PtrToStructure(packetPointer, packet.GetType());
            Marshal.FreeHGlobal(packetPointer);

            return packet;
        }

        private void _StartControlWatchdog()
        {
            ParameterizedThreadStart controlWatchdogStart = new ParameterizedThreadStart(_ControlWatchdog);
            Thread controlWatchdogThread = new Thread(controlWatchdogStart);
            controlWatchdogThread.Name = string.Format("Control Watchdog {0}", this);
            controlWatchdogThread.Start(_controlStream);
        }

        /// <summary>
        /// While not sampling, checks once a second. Past 20 seconds of inactivity it destroys the
        /// connection and raises the interrupted event, unless the muxer path already did so
        /// (checked through _hasDisconnected), and then exits.
        /// </summary>
        private void _ControlWatchdog(object obj)
        {
            while (_controlStream != null)
            {
                double secondsSinceActivity = _SecondsSinceLastActivity();

                if (!_sampling)
                {
                    // no responses to pings in a while...
                    if (secondsSinceActivity > ALConnection.ALPingTimeout)
                    {
                        // Shares this lock and _hasDisconnected with
                        // connection_ALStreamMuxerInterruptedEvent, so only one of the two paths
                        // destroys and notifies.
                        lock (this)
                        {
                            if (!_hasDisconnected)
                            {
                                _hasDisconnected = true;
                                SMLogging.Log("{0} timed out after {1} seconds", this, secondsSinceActivity);
                                Destroy();

                                if (ALConnectionInterruptedEvent != null)
                                {
                                    ALConnectionInterruptedEvent(this);
                                }
                                else
                                {
                                    throw new Exception("ALConnection has no interruption observers");
                                }

                                break;
                            }
                        }

                        // Leaves even when the other path already disconnected, since the
                        // connection is gone either way.
                        break;
                    }
                    else
                    {
                        // Between 1 and 20 seconds of silence, the watchdog only logs.
                        if (secondsSinceActivity > 1.0f)
                        {
                            SMLogging.Log("No ping in {0} seconds...", secondsSinceActivity);
                        }
                    }
                    
                    Thread.Sleep(1 * 1000);
                }
            }

            SMLogging.Log("{0}: Control watchdog exiting...", this);
        }

        private double _SecondsSinceLastActivity()
        {
            return (DateTime.Now - _lastTickle).TotalSeconds;
        }

        /// <summary>
        /// Brings up the payload connection: listens on a port the OS picks, sends the port and a
        /// fresh cookie to the peer as an RSVP command, blocks until one client connects, checks
        /// its cookie, secures the socket in server role and starts the muxer as master. After the
        /// accept, each failure stops the listener, closes the client and returns with _muxer null,
        /// so Destroy skips the payload teardown.
        /// </summary>
        private void _OpenPayloadChannel(object obj)
        {
            // instantiate a port, and start a listener on it
            _payloadChannelTcpListener = new TcpListener(IPAddress.Any, 0);
            // Binding to port 0 lets the OS choose a free port, which is then read back from
            // LocalEndpoint.
            _payloadChannelTcpListener.Start();
            int port = ((IPEndPoint)_payloadChannelTcpListener.LocalEndpoint).Port;

            // generate a unique id to send as a cookie to the client to ensure against accidents, and stuff it into
            // an RSVP plist
            _payloadConnectionValidation = Guid.NewGuid().ToString();
            Dictionary<string,object> plist = new Dictionary<string,object>();
            plist[ALControlPayloadBringupPortKey] = port;
            plist[ALControlPayloadBringupValidateKey] = _payloadConnectionValidation;
            byte[] rsvpData = PListSerialization.SerializeToBytes(plist, false);
            if (rsvpData == null)
            {
                SMLogging.Log("Failed to form RSVP data for client!");
                return;
            }

            // send a "RSVP on the secondary control channel" message to the client
            _WriteCommandToControl(ALStreamControlCommand.ALStreamControlRSVPPayloadChannelCommand, rsvpData);

            // block on accepting on that socket, then instantiate the payload security provider and complete the SSL negotiation on a thread
            TcpClient payloadChannelTcpClient = _payloadChannelTcpListener.AcceptTcpClient();

            // read a length-prepended UTF-8 string from the client, to validate the secondary connection;
            // a length other than the cookie's is not read
            string cookie = null;
            // The cookie frame is an 8-byte length in native byte order (BitConverter) followed by
            // that many UTF-8 bytes. Example: a GUID string of 36 characters gives length 36, then
            // 36 bytes. Any other length leaves cookie null, so nothing more is read and
            // validation fails.
            const int longLen = sizeof(ulong);
            byte[] msgLenBytes = null;
            ulong msgLen = 0;
            byte[] cookieUTF8 = null;
            ALStream cookieStream = new ALStream(0, "Payload cookie", payloadChannelTcpClient.GetStream());
            if ((msgLenBytes = cookieStream.ReadDataOfLength(longLen)) != null)
                msgLen = BitConverter.ToUInt64(msgLenBytes, 0);
            if (msgLen == (ulong)Encoding.UTF8.GetByteCount(_payloadConnectionValidation) &&
                (cookieUTF8 = cookieStream.ReadDataOfLength((int)msgLen)) != null)
                cookie = Encoding.UTF8.GetString(cookieUTF8);
            // Equals(null) is false, so a cookie that was never read fails this check.
            if (!_payloadConnectionValidation.Equals(cookie))
            {
                SMLogging.Log("Failed to validate incoming payload connection.");

                // break the connection and kick back out
                _payloadChannelTcpListener.Stop();
                payloadChannelTcpClient.Close();
                return;
            }

            SMLogging.Log("Validated incoming payload connection.");

            // A separate provider from the session, with the session's certificate check attached,
            // secures this socket.
            _payloadSecurityProvider = _session.InstantiateSecurityProvider();
            if (!_payloadSecurityProvider.InitializeSecurityOnStream(payloadChannelTcpClient.GetStream(), ALSecurityRole.ALSecurityRoleServer))
            {
                SMLogging.Log("{0}: Payload security provider {1} did not initialize", this, _payloadSecurityProvider);
                _payloadChannelTcpListener.Stop();
                payloadChannelTcpClient.Close();
                _payloadSecurityProvider = null;
                return;
            }

            // Handlers are attached before StartAsMaster, so events raised while starting reach
            // them.
            _muxer = new ALStreamMuxer(_payloadSecurityProvider);
            _muxer.ALStreamMuxerNewIncomingStreamEvent += new ALStreamMuxer.ALStreamMuxerNewIncomingStreamHandler(connection_ALStreamMuxerNewIncomingStreamEvent);
            _muxer.ALStreamMuxerStreamClosingEvent += new ALStreamMuxer.ALStreamMuxerStreamClosingHandler(connection_ALStreamMuxerStreamClosingEvent);
            _muxer.ALStreamMuxerInterruptedEvent += new ALStreamMuxer.ALStreamMuxerInterruptedHandler(connection_ALStreamMuxerInterruptedEvent);
            if (!_muxer.StartAsMaster(true))
            {
                SMLogging.Log("{0}: Payload muxer did not initialize", this);
                _payloadChannelTcpListener.Stop();
                payloadChannelTcpClient.Close();
                _payloadSecurityProvider = null;
                _muxer = null;
                return;
            }
        }

        /// <summary>
        /// Returns the rate of the last benchmark received, or 0.0 if none has arrived.
        /// </summary>
        public double Sample()
        {
            return _sample;
        }

        /// <summary>
        /// Forwards the muxer's event with this connection as sender; throws when no one is
        /// subscribed.
        /// </summary>
        private void connection_ALStreamMuxerNewIncomingStreamEvent(ALStreamMuxer muxer, ALStream stream)
        {
            SMLogging.LogV("ALConnection: new stream: {0}", stream._StreamID);

            if (ALConnectionNewIncomingStreamEvent != null)
            {
                ALConnectionNewIncomingStreamEvent(this, stream);
            }
            else
            {
                throw new Exception("ALConnection has no new stream observer");
            }
        }

        private void connection_ALStreamMuxerStreamClosingEvent(ALStreamMuxer muxer, ALStream stream)
        {
            SMLogging.LogV("ALConnection: stream closing: {0}", stream._StreamID);

            if (ALConnectionStreamClosingEvent != null)
            {
                ALConnectionStreamClosingEvent(this, stream);
            }
            else
            {
                throw new Exception("ALConnection has no stream closing observer");
            }
        }

        /// <summary>
        /// Uses the same lock and flag as the watchdog, so Destroy and the interrupted event run at
        /// most once across the two paths.
        /// </summary>
        private void connection_ALStreamMuxerInterruptedEvent(ALStreamMuxer muxer)
        {
            SMLogging.Log("{0}: Muxer interrupted!", this);

            lock (this)
            {
                if (!_hasDisconnected)
                {
                    _hasDisconnected = true;
                    Destroy();

                    if (ALConnectionInterruptedEvent != null)
                    {
                        ALConnectionInterruptedEvent(this);
                    }
                    else
                    {
                        throw new Exception("ALConnection has no interruption observers");
                    }
                }
            }
        }

        /// <summary>
        /// Needs an open payload channel; _muxer is null before one is set up and after Destroy.
        /// </summary>
        public ALStream NewStreamWithName(string name)
        {
            return _muxer.NewStreamWithName(name);
        }

        public void CloseStream(ALStream stream)
        {
            _muxer.RemoveStream(stream);
        }

        /// <summary>
        /// Closes the control stream's underlying stream and the connection stream, then, if a
        /// muxer exists, stops the payload listener, closes the payload stream, unhooks the muxer
        /// events and destroys the muxer. Each field is nulled as it is closed, so a second call
        /// finds nothing left to close. Nulling _controlStream is what ends the ping and watchdog
        /// loops.
        /// </summary>
        public void Destroy()
        {
            SMLogging.Log("{0}: Destroying...", this);

            if (_controlStream != null)
            {
                _controlStream._Stream.Close();
                
                _controlStream = null;
            }

            if (_connectionStream != null)
            {
                _connectionStream.Close();
                _connectionStream = null;
            }
                
            if (_muxer != null)
            {
                _payloadChannelTcpListener.Stop();
                _payloadChannelTcpListener = null;

                _payloadSecurityProvider._Stream().Close();
                _payloadSecurityProvider = null;

                // Removing a newly built delegate works because delegate removal matches on target
                // and method, not on the delegate instance.
                _muxer.ALStreamMuxerInterruptedEvent -= new ALStreamMuxer.ALStreamMuxerInterruptedHandler(connection_ALStreamMuxerInterruptedEvent);
                _muxer.ALStreamMuxerNewIncomingStreamEvent -= new ALStreamMuxer.ALStreamMuxerNewIncomingStreamHandler(connection_ALStreamMuxerNewIncomingStreamEvent);
                _muxer.ALStreamMuxerStreamClosingEvent -= new ALStreamMuxer.ALStreamMuxerStreamClosingHandler(connection_ALStreamMuxerStreamClosingEvent);

                _muxer._SelfDestruct();
                _muxer = null;
            }
        }
    }
}
