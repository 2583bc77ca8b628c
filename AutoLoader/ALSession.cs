/*
 * Runs the server side of a session. StartServer listens on a TCP port the OS picks, publishes the
 * name, port and a TXT record through BonjourServer, and posts one asynchronous accept. Each
 * accepted client gets a new SSL provider and an ALConnection; on success it becomes the active
 * connection, and its stream, interruption and mismatch events, as well as certificate checks, are
 * relayed to the session's observers. No new accept is posted until an interruption, while the
 * server should be up, calls StartServer again. StopServer ends publishing, listening and the
 * active connection.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Reflection;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Text;

using BelveDex;
using SMUtilities;

namespace AutoLoader
{
    public class ALSession
    {
        /// <summary>
        /// Decides whether a peer's certificate chain is accepted; with no subscriber the
        /// forwarding handler throws.
        /// </summary>
        public delegate bool ALSessionShouldAcceptPeerCertificatesHandler(ALSession session, X509Certificate[] localCertificates, X509Certificate[] peerCertificates);
        public event ALSessionShouldAcceptPeerCertificatesHandler ALSessionShouldAcceptPeerCertificatesEvent;
        public delegate void ALSessionIsActiveHandler(ALSession session);
        public event ALSessionIsActiveHandler ALSessionIsActiveEvent;
        public delegate void ALSessionNewIncomingStreamHandler(ALSession session, ALStream stream);
        public event ALSessionNewIncomingStreamHandler ALSessionNewIncomingStreamEvent;
        public delegate void ALSessionStreamClosingHandler(ALSession session, ALStream stream);
        public event ALSessionStreamClosingHandler ALSessionStreamClosingEvent;
        public delegate void ALSessionInterruptedHandler(ALSession session);
        public event ALSessionInterruptedHandler ALSessionInterruptedEvent;
        public delegate void ALSessionAuthenticationVersionMismatchHandler(ALSession session);
        public event ALSessionAuthenticationVersionMismatchHandler ALSessionAuthenticationVersionMismatchEvent;
		
        private string _name;
        /// <summary>
        /// The published service name. It defaults to "AL-" plus random digits, and StartServer
        /// reads it each time it publishes.
        /// </summary>
        public string Name {
            get { return _name; }
            set { _name = value; }
        }

        private string _type;
        public string Type { get { return _type; } }

        private BonjourServer _bonjourServer = null;

        private Dictionary<string, object> _txtRecord = null;
        /// <summary>
        /// Setting it pushes the record to a running publisher at once; otherwise StartServer uses
        /// it, and generates one only when it is null.
        /// </summary>
        public Dictionary<string, object> TxtRecord
        {
            get { return _txtRecord; }
            set { 
                _txtRecord = value; 
                if (_bonjourServer != null)
                {
                    _bonjourServer.UpdateTXTRecord(_txtRecord);
                }
            }
        }
        // the password a peer must send before any other command; null takes any
        private string _password = null;
        public string Password
        {
            get { return _password; }
            set { _password = value; }
        }

        /// <summary>
        /// The single connection being served; set on a successful accept and cleared on
        /// interruption or StopServer.
        /// </summary>
        private ALConnection _activeConnection = null;
        /// <summary>
        /// Provider of the most recently accepted client; _JoinOnBigSSLV3BufferReversion delegates
        /// to it.
        /// </summary>
        private ALSSLProvider _securityProvider = null;

        /// <summary>
        /// Advertised as the TXT record's version value.
        /// </summary>
        private const int ALNetworkProtocolCurrentVersion = 2;

        private TcpListener _tcpListener = null;

        private int _port = 0;

        /// <summary>
        /// Set after the first successful connection start, and passed to StartWithTimeout for
        /// later clients.
        /// </summary>
        private bool _hasEverBeenConnected = false;

        public bool HasEverBeenConnected { get { return _hasEverBeenConnected; } }

        /// <summary>
        /// True from StartServer until StopServer; the accept callback and the interruption handler
        /// check it before acting.
        /// </summary>
        private bool _networkServerShouldBeUp = false;

        public ALSession(string type)
        {
            _type = type;
            // Random.Next excludes its upper bound, so the suffix runs from 10000000 to 99999998
            // and always has 8 digits.
            _name = string.Format("AL-{0}", (new Random()).Next(10000000, 99999999));
        }

        public void _JoinOnBigSSLV3BufferReversion()
        {
            if (_securityProvider != null)
            {
                _securityProvider._JoinOnBigSSLV3BufferReversion();
            }
        }

        /// <summary>
        /// Can run more than once: it reuses an existing listener, replaces any publisher and posts
        /// one accept. It returns true, and failures surface as exceptions.
        /// </summary>
        public bool StartServer()
        {   
            SMLogging.LogV("{0}: Starting server...", this);

            if (_txtRecord == null)
            {
                _txtRecord = _GenerateTxtRecord();
            }

            // The old publisher is stopped first so the service is not published twice.
            if (_bonjourServer != null)
            {
                _bonjourServer.StopPublishing();
                _bonjourServer = null;
            }

            _networkServerShouldBeUp = true;

            if (_tcpListener == null)
            {
                _tcpListener = new TcpListener(IPAddress.Any, 0);
                _tcpListener.Start();
            }

            // Posts a single accept; ClientAccepted posts another only when a connection fails to
            // start.
            _tcpListener.BeginAcceptTcpClient(new AsyncCallback(ClientAccepted), _tcpListener);

            _bonjourServer = new BonjourServer(_type, _txtRecord);
            // The real port is known only after the listener has started on port 0.
            _port = ((IPEndPoint)_tcpListener.LocalEndpoint).Port;
            _bonjourServer.Publish(_name, _port);

            SMLogging.Log("Publishing {0} on port {1}...", _name, _port);
            SMLogging.Log("TXT Record: {0}", _txtRecord);

            return true;
        }

        /// <summary>
        /// Acts only while the server is up. The flag is cleared first, so the accept callback that
        /// the listener's Stop completes returns early instead of being treated as an error.
        /// </summary>
        public void StopServer()
        {
            if (_networkServerShouldBeUp)
            {
                _networkServerShouldBeUp = false;

                if (_bonjourServer != null)
                {
                    _bonjourServer.StopPublishing();
                    _bonjourServer = null;
                }
                if (_tcpListener != null)
                {
                    _tcpListener.Stop();
                    _tcpListener = null;
                }

                if (_activeConnection != null)
                {
                    _activeConnection.Destroy();
                    _activeConnection = null;
                }
            }
        }

        /// <summary>
        /// Values are strings except capabilities, which is the 8 bytes of a zero UInt64, and the
        /// public-key chunks, which are byte arrays. os-version carries only the major version
        /// number.
        /// </summary>
        private Dictionary<string, object> _GenerateTxtRecord()
        {
            Dictionary<string,object> mdns = new Dictionary<string,object>();
            mdns["version"] = string.Format("{0}", ALSession.ALNetworkProtocolCurrentVersion);
            mdns["pc"] = "1";
            mdns["os-version"] = string.Format("{0}", Environment.OSVersion.Version.Major);
            mdns["client-version"] = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            mdns["model"] = "public.generic-pc";
            mdns["name"] = Environment.MachineName;
            mdns["capabilities"] = BitConverter.GetBytes((UInt64)0x0);

            byte[] publicKeyData = ALSSLProvider.SessionCertificate().GetPublicKey();
            Dictionary<string, object> publicKeyTxtValues = _TxtRecordPublicKeyValuesWithData(publicKeyData);
            foreach (string keyName in publicKeyTxtValues.Keys)
            {
                mdns[keyName] = publicKeyTxtValues[keyName];
            }

            return mdns;
        }

        /// <summary>
        /// Splits the data into 128-byte pieces keyed public-key-0, public-key-1 and so on, with
        /// the last piece holding the rest. Example: 270 bytes give pieces of 128, 128 and 14.
        /// Empty data gives no entries.
        /// </summary>
        private Dictionary<string, object> _TxtRecordPublicKeyValuesWithData(byte[] data)
        {
            int chunkLength = 128;
            
            int currentPosition = 0;
            int index = 0;
            
            Dictionary<string, object> publicKeys = new Dictionary<string, object>();
            while (currentPosition < data.Length)
            {
                int bytesRemaining = (data.Length - currentPosition);
                int chunkLen = (bytesRemaining > chunkLength) ? chunkLength : bytesRemaining;
                
                byte[] partialRecordBytes = new byte[chunkLen];
                System.Buffer.BlockCopy(data, currentPosition, partialRecordBytes, 0, chunkLen);
                string key = string.Format("public-key-{0}", index);
                publicKeys[key] = partialRecordBytes;
                
                index++;
                currentPosition += chunkLen;
            }

            return publicKeys;
        }

        // the heart of ALNP server mode: listen on a TCP socket for a new connection, and set up an ALConnection
        // and ALStreamMuxer to handle it.
        private void ClientAccepted(IAsyncResult result)
        {
            // After StopServer, the pending accept still completes when the listener stops; this
            // check makes it return without handling.
            if (!_networkServerShouldBeUp) {
                return;
            }

            try
            {
                TcpClient tcpClient = ((TcpListener)result.AsyncState).EndAcceptTcpClient(result);
                IPEndPoint remoteEndpoint = (IPEndPoint)tcpClient.Client.RemoteEndPoint;
                string remoteEndpointString = string.Format("{0}:{1}", remoteEndpoint.Address, remoteEndpoint.Port);
                SMLogging.Log("{0}: TCP client accepted: {1}", this, remoteEndpointString);

                // create a connection object for the session

                _securityProvider = (ALSSLProvider)this.InstantiateSecurityProvider();
                // A new SSL provider per client replaces the stored one; the connection runs in
                // server role and is named by the remote endpoint.
                ALConnection tempConnection = new ALConnection(tcpClient.GetStream(), this, _securityProvider, true, remoteEndpointString);
                
                // Attached before start because the control monitor begins inside StartWithTimeout
                // and may raise this at once; the other handlers are attached only after a
                // successful start.
                tempConnection.ALConnectionAuthenticationVersionMismatchEvent += new ALConnection.ALConnectionAuthenticationVersionMismatchHandler(session_ALConnectionAuthenticationVersionMismatchEvent);

                // When start fails, the connection has already closed its stream and a new accept
                // is posted. When it succeeds, nothing is posted, so only one client is served at
                // a time.
                if (!tempConnection.StartWithTimeout(_hasEverBeenConnected))
                {
                    SMLogging.Log("{0}: Failed to start ALConnection!", this);
                    // listen for the next client
                    _tcpListener.BeginAcceptTcpClient(new AsyncCallback(ClientAccepted), _tcpListener);
                    return;
                }

                _activeConnection = tempConnection;

                _activeConnection.ALConnectionInterruptedEvent += new ALConnection.ALConnectionInterruptedHandler(session_ALConnectionInterruptedEvent);
                _activeConnection.ALConnectionNewIncomingStreamEvent += new ALConnection.ALConnectionNewIncomingStreamHandler(session_ALConnectionNewIncomingStreamEvent);
                _activeConnection.ALConnectionStreamClosingEvent += new ALConnection.ALConnectionStreamClosingHandler(session_ALConnectionStreamClosingEvent);

                _hasEverBeenConnected = true;

                // An observer is required: without one, the throw lands in the catch below, which
                // stops the server and reports an interruption.
                if (ALSessionIsActiveEvent != null)
                {
                    ALSessionIsActiveEvent(this);
                }
                else
                {
                    throw new Exception("ALSession has no is active observer");
                }
            }
            catch (Exception e)
            {
                // Exceptions that arrive after StopServer are ignored; any other exception stops
                // the server and tells observers it was interrupted.
                if (_networkServerShouldBeUp)
                {
                    SMLogging.Log("*** Exception in ClientAccepted:\n\n{0}", e);

                    StopServer();

                    if (ALSessionInterruptedEvent != null)
                    {
                        ALSessionInterruptedEvent(this);
                    }
                    else
                    {
                        throw new Exception("ALSession has no interruption observers");
                    }
                }
            }
        }

        /// <summary>
        /// ALConnection also calls this for its payload channel; each provider routes certificate
        /// checks to this session's observers.
        /// </summary>
        public ISecurityProvider InstantiateSecurityProvider()
        {
            ALSSLProvider provider = new ALSSLProvider();
            provider.ALSSLProviderShouldAcceptPeerCertificatesEvent += new ALSSLProvider.ALSSLProviderShouldAcceptPeerCertificatesHandler(session_ALSSLProviderShouldAcceptPeerCertificatesEvent);
            return provider;
        }

        public ALStream NewStreamWithName(string name)
        {
            return _activeConnection.NewStreamWithName(name);
        }

        public void CloseStream(ALStream stream)
        {
            _activeConnection.CloseStream(stream);
        }

        /// <summary>
        /// The session observer's answer decides acceptance; with no observer this throws.
        /// </summary>
        private bool session_ALSSLProviderShouldAcceptPeerCertificatesEvent(ALSSLProvider sslProvider, X509Certificate[] localCerts, X509Certificate[] peerCerts)
        {
            if (this.ALSessionShouldAcceptPeerCertificatesEvent != null)
            {
                return ALSessionShouldAcceptPeerCertificatesEvent(this, localCerts, peerCerts);
            }
            else
            {
                throw new Exception("ALSession has no cert acceptance observers");
            }
        }

        private void session_ALConnectionNewIncomingStreamEvent(ALConnection connection, ALStream stream)
        {
            if (ALSessionNewIncomingStreamEvent != null)
            {
                ALSessionNewIncomingStreamEvent(this, stream);
            }
            else
            {
                throw new Exception("ALSession has no new stream observers");
            }
        }

        private void session_ALConnectionStreamClosingEvent(ALConnection connection, ALStream stream)
        {
            if (ALSessionStreamClosingEvent != null)
            {
                ALSessionStreamClosingEvent(this, stream);
            }
            else
            {
                throw new Exception("ALSession has no stream closing observers");
            }
        }

        /// <summary>
        /// The connection has already been destroyed by whichever path raised this. Observers are
        /// told first; then, if the server should still run, the active connection is dropped and
        /// StartServer republishes and posts a new accept.
        /// </summary>
        private void session_ALConnectionInterruptedEvent(ALConnection connection)
        {
            SMLogging.Log("ALSession: interrupted");

            if (ALSessionInterruptedEvent != null)
            {
                ALSessionInterruptedEvent(this);
            }
            else
            {
                throw new Exception("ALSession has no interruption observers");
            }

            // if the network server is still up, go back into server mode 

            if (_networkServerShouldBeUp)
            {
                // Cleared before StartServer so the dead connection is not used for new or closed
                // streams.
                _activeConnection = null;
                StartServer();
            }
        }

        /// <summary>
        /// Passes the connection's password or sequence rejection on to session observers; with
        /// none subscribed this throws on the connection's monitor thread.
        /// </summary>
        private void session_ALConnectionAuthenticationVersionMismatchEvent(ALConnection connection)
        {
            if (ALSessionAuthenticationVersionMismatchEvent != null)
            {
                ALSessionAuthenticationVersionMismatchEvent(this);
            }
            else
            {
                throw new Exception("ALSession has no authentication version mismatch observers");
            }
        }
    }
}
