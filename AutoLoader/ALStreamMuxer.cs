/*
 * Multiplexes two-way byte streams over one medium reached through an ISecurityProvider.
 * StartAsMaster runs a handshake that splits the 32-bit stream ID space between the two peers. It
 * then starts one reader thread that parses 9-byte chunk headers, feeds each payload into the
 * matching stream's upward pipe, and creates the streams the peer opens. Every stream gets a
 * service thread that drains its downward pipe in length-prefixed chunks and writes them out while
 * holding a shared wait handle. Two ID-keyed tables, each locked on itself, hold the live streams;
 * medium failures and protocol errors call _SelfDestruct, which tears everything down once.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using SMUtilities;

namespace AutoLoader
{
    internal class ALStreamMuxer
    {
        /// <summary>
        /// Raised on the reader thread after a stream first seen from the peer has been registered
        /// and its service thread started.
        /// </summary>
        public delegate void ALStreamMuxerNewIncomingStreamHandler(ALStreamMuxer muxer, ALStream stream);

        /// <summary>
        /// Raised on the reader thread when the peer closes a stream, before the stream leaves the
        /// tables and its pipes are closed.
        /// </summary>
        public delegate void ALStreamMuxerStreamClosingHandler(ALStreamMuxer muxer, ALStream stream);

        /// <summary>
        /// Raised once, by whichever thread first calls _SelfDestruct, after every stream has been
        /// closed and both tables cleared.
        /// </summary>
        public delegate void ALStreamMuxerInterruptedHandler(ALStreamMuxer muxer);

        /// <summary>
        /// Handshake message, sent in network order and marshalled as two consecutive uints. The
        /// master sends its own highest stream ID, and the slave echoes that value plus one as the
        /// first ID it takes. concurrentStreams is byte-swapped and carried both ways but not
        /// otherwise checked.
        /// </summary>
        private struct ALMuxInitializer
        {
            public uint concurrentStreams;

            public uint streamIDMax;

            public ALMuxInitializer(uint concurrentStreams, uint streamIDMax)
            {
                this.concurrentStreams = concurrentStreams;
                this.streamIDMax = streamIDMax;
            }
        }

        /// <summary>
        /// Decoded form of a chunk header. WriteChunkHeader and ReadChunkHeader move its three
        /// fields one at a time in network order, not as a marshalled struct.
        /// </summary>
        private struct ALMuxedChunkHeader
        {
            public uint streamID;

            public ALStreamCommands command;

            public uint chunkSize;
        }

        // what a chunk header takes on the medium, as WriteChunkHeader writes it: command, stream id, size
        private const uint ALMuxedChunkHeaderWireSize = sizeof(sbyte) + sizeof(uint) + sizeof(uint);

        /// <summary>
        /// Command byte of a chunk header, read back as a signed byte. ALStreamFatalError also
        /// marks a header that could not be read. Any command that reaches _ServiceUpstream other
        /// than ALStreamRemoteClose is handled as data.
        /// </summary>
        private enum ALStreamCommands : sbyte
        {
            ALStreamFatalError = -1,
            ALStreamDataPacket = 0,
            ALStreamLocalClose = 1,
            ALStreamRemoteClose = 2
        }

        private ISecurityProvider _securityProvider;

        /// <summary>
        /// Streams this side opened, keyed by IDs from its own range; the dictionary itself is the
        /// lock object.
        /// </summary>
        private Dictionary<uint, ALStream> _downStreamsByID;

        /// <summary>
        /// Streams the peer opened, created by the reader thread the first time their ID appears;
        /// locked on itself like the other table.
        /// </summary>
        private Dictionary<uint, ALStream> _upStreamsByID;

        /// <summary>
        /// Inclusive bounds of the IDs this side may hand out, fixed by the handshake: the master
        /// gets 0 to 2147483647, and the slave gets the master's maximum plus one up to
        /// uint.MaxValue.
        /// </summary>
        private uint _myStreamIDMin;

        private uint _myStreamIDMax;

        /// <summary>
        /// Where NewStreamWithName starts its search; it moves forward by one per call and wraps to
        /// the minimum when it reaches the maximum.
        /// </summary>
        private uint _myStreamIDNext;

        private byte[] _downBuffer;

        private uint _downBufferSize;

        private byte[] _upBuffer;

        /// <summary>
        /// Largest piece _ServiceUpstream reads from the medium at once; a bigger chunk is copied
        /// in several reads.
        /// </summary>
        private uint _upBufferSize;

        /// <summary>
        /// Set once by _SelfDestruct; threads test it to stop looping and to skip sending close
        /// notices.
        /// </summary>
        private bool _interrupted;

        /// <summary>
        /// Acts as a mutex over writes to the medium. It starts unsignalled, so nothing can write
        /// before the handshake ends. Each writer takes it with WaitOne and must Set it on every
        /// exit path, failures included, or every other writer blocks forever.
        /// </summary>
        private readonly EventWaitHandle _underlyingMediumLock = new EventWaitHandle(false, EventResetMode.AutoReset);

        public event ALStreamMuxer.ALStreamMuxerNewIncomingStreamHandler ALStreamMuxerNewIncomingStreamEvent;

        public event ALStreamMuxer.ALStreamMuxerStreamClosingHandler ALStreamMuxerStreamClosingEvent;

        public event ALStreamMuxer.ALStreamMuxerInterruptedHandler ALStreamMuxerInterruptedEvent;

        /// <summary>
        /// Creates empty tables only; nothing touches the medium until StartAsMaster.
        /// </summary>
        public ALStreamMuxer(ISecurityProvider securityProvider)
        {
            _downStreamsByID = new Dictionary<uint, ALStream>();
            _upStreamsByID = new Dictionary<uint, ALStream>();
            _securityProvider = securityProvider;
        }

        public ISecurityProvider SecurityProvider
        {
            get
            {
                return _securityProvider;
            }
            set
            {
                _securityProvider = value;
            }
        }

        /// <summary>
        /// Runs the handshake, allocates buffers and starts the reader thread. Both peers must call
        /// this over the same medium with opposite values of master. A false return starts no
        /// reader thread and leaves the wait handle unsignalled.
        /// </summary>
        public bool StartAsMaster(bool master)
        {
            if (_DoMuxerInitializationAsMaster(master))
            {
                _upBufferSize = 1000000u;
                _upBuffer = new byte[_upBufferSize];
                _downBufferSize = 1000000u;
                _downBuffer = new byte[_downBufferSize];
                // Called only after the buffer sizes are set, because the reader thread's
                // _ServiceUpstream sizes its reads from _upBufferSize.
                _StartReadingIncomingData();
                return true;
            }
            return false;
        }

        /// <summary>
        /// One reader per muxer: every incoming header and payload is consumed on this thread, so
        /// reads of the medium take no lock.
        /// </summary>
        private void _StartReadingIncomingData()
        {
            new Thread(_ReadIncomingData)
            {
                Name = $"Read Incoming Data {this}"
            }.Start();
        }

        private void _ReadIncomingData()
        {
            while (!_interrupted)
            {
                var header = ReadChunkHeader();
                // A read that failed because _SelfDestruct closed the medium is teardown, so the
                // loop exits quietly instead of logging a header error.
                if (_interrupted)
                {
                    break;
                }
                // After a failed header read the payload length is unknown, so no later byte can
                // be parsed and the muxer is destroyed.
                if (header.command == ALStreamCommands.ALStreamFatalError)
                {
                    SMLogging.Log("Encountered an error reading a muxed chunk header for incoming data.");
                    _SelfDestruct();
                    break;
                }
                // Returns only once the whole payload has been read and handed on, so the next
                // header read starts right after it.
                _ServiceUpstream(header);
            }
            SMLogging.Log("{0}: Read incoming data exiting...", this);
        }

        /// <summary>
        /// Reads the command, stream ID and size (1, 4 and 4 bytes), stopping at the first failure,
        /// which is reported as ALStreamFatalError rather than thrown. The ID and size arrive
        /// big-endian; for example, bytes 00 00 00 2A decode to 42.
        /// </summary>
        private ALMuxedChunkHeader ReadChunkHeader()
        {
            var result = default(ALMuxedChunkHeader);
            // Starts as data so that the check after the reads only has to spot the fatal marker.
            result.command = ALStreamCommands.ALStreamDataPacket;
            var commandByte = new byte[1];
            var streamIDBytes = new byte[4];
            var chunkSizeBytes = new byte[4];
            if (!_securityProvider.ReadData(ref commandByte, commandByte.Length))
            {
                result.command = ALStreamCommands.ALStreamFatalError;
            }
            else if (!_securityProvider.ReadData(ref streamIDBytes, streamIDBytes.Length))
            {
                result.command = ALStreamCommands.ALStreamFatalError;
            }
            else if (!_securityProvider.ReadData(ref chunkSizeBytes, chunkSizeBytes.Length))
            {
                result.command = ALStreamCommands.ALStreamFatalError;
            }
            if (result.command != ALStreamCommands.ALStreamFatalError)
            {
                // A received byte of 0xFF decodes as ALStreamFatalError, so the caller treats it
                // like a failed read.
                result.command = (ALStreamCommands)(sbyte)commandByte[0];
                result.streamID = (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(streamIDBytes, 0));
                result.chunkSize = (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(chunkSizeBytes, 0));
            }
            return result;
        }

        /// <summary>
        /// The header is passed by value, so swapping its fields to network order leaves the
        /// caller's values intact for logging. Nothing is locked here; callers hold
        /// _underlyingMediumLock and write any payload before releasing it.
        /// </summary>
        private bool WriteChunkHeader(ALMuxedChunkHeader header)
        {
            header.streamID = (uint)IPAddress.HostToNetworkOrder((int)header.streamID);
            header.chunkSize = (uint)IPAddress.HostToNetworkOrder((int)header.chunkSize);
            var commandByte = new[]
            {
                (byte)(sbyte)header.command
            };
            var streamIDBytes = BitConverter.GetBytes(header.streamID);
            var chunkSizeBytes = BitConverter.GetBytes(header.chunkSize);
            // Each write runs only if the previous one succeeded. A failure can leave a partial
            // header on the medium, and every caller then calls _SelfDestruct.
            var success = _securityProvider.WriteData(ref commandByte, commandByte.Length);
            if (success)
            {
                success = _securityProvider.WriteData(ref streamIDBytes, streamIDBytes.Length);
            }
            if (success)
            {
                success = _securityProvider.WriteData(ref chunkSizeBytes, chunkSizeBytes.Length);
            }
            return success;
        }

        /// <summary>
        /// Each stream gets its own thread, named after its ID, which pumps the stream's downward
        /// pipe to the medium until the pipe closes.
        /// </summary>
        private void _BeginServicingIncomingStream(ALStream stream)
        {
            new Thread(_ServiceIncomingStream)
            {
                Name = string.Format("Service for Stream {0}", stream._StreamID)
            }.Start(stream);
        }

        private void _ServiceIncomingStream(object theObject)
        {
            var stream = (ALStream)theObject;
            var streamID = stream._StreamID;
            SMLogging.LogV("Service thread for {0} has started...", streamID);
            var isDirect = stream.Mode == ALStreamMode.ALStreamModeDirect;
            var lengthBytes = new byte[4];
            var chunk = new byte[16384];
            // Frames on the downward pipe are a 4-byte length in host byte order followed by that
            // many bytes. Read returning false, as after a close, ends the loop.
            while (stream._DownStream.Read(ref lengthBytes, 0, 4))
            {
                var chunkLength = BitConverter.ToUInt32(lengthBytes, 0);
                SMLogging.LogV("^^^ V [{0},{1}] read incoming header: {2}b...", streamID, isDirect ? "d" : "i", chunkLength);
                // The buffer starts at 16 KiB and only grows, to the exact size of the largest
                // chunk seen. For example, a 20000-byte chunk replaces it with a 20000-byte array
                // that is kept for later chunks.
                if (chunk.Length < chunkLength)
                {
                    chunk = new byte[chunkLength];
                }
                if (!stream._DownStream.Read(ref chunk, 0, (int)chunkLength))
                {
                    SMLogging.Log("^^^ V [{0},{1}] failed to read {2}b chunk data", streamID, isDirect ? "d" : "i", chunkLength);
                    break;
                }
                // Held across header and payload so that another stream's thread cannot slip its
                // bytes in between them.
                _underlyingMediumLock.WaitOne();
                ALMuxedChunkHeader header = default;
                header.command = ALStreamCommands.ALStreamDataPacket;
                header.chunkSize = chunkLength;
                header.streamID = streamID;
                var headerWritten = WriteChunkHeader(header);
                SMLogging.LogV("VVV V [{0},{1}] wrote mux header: [{2}, {3}]", streamID, isDirect ? "d" : "i", header.streamID, header.chunkSize);
                if (!headerWritten || !_WriteToUnderlyingMedium(chunk, (int)header.chunkSize))
                {
                    SMLogging.Log("VVV V [{0},{1}] write failed", streamID, isDirect ? "d" : "i", chunkLength);
                    _SelfDestruct();
                    // Released even on failure so that threads waiting in WaitOne are not left
                    // blocked.
                    _underlyingMediumLock.Set();
                    return;
                }
                SMLogging.LogV("VVV V [{0},{1}] wrote {2}b chunk data", streamID, isDirect ? "d" : "i", header.chunkSize);
                _underlyingMediumLock.Set();
                // Accounting example: a 100-byte chunk adds 9 bytes of overhead and 109 raw bytes
                // written.
                stream._AddMuxerOverheadBytes(ALMuxedChunkHeaderWireSize);
                stream._AddRawBytesWritten(ALMuxedChunkHeaderWireSize + header.chunkSize);
            }
            // the caller closed the stream and what it wrote has gone out: tell the peer, unless the
            // close came from the peer (the stream has left the tables) or the muxer is gone
            bool closedLocally;
            lock (_downStreamsByID)
            {
                closedLocally = _downStreamsByID.ContainsKey(streamID);
            }
            lock (_upStreamsByID)
            {
                closedLocally |= _upStreamsByID.ContainsKey(streamID);
            }
            if (closedLocally && !_interrupted)
            {
                _ServiceDownstream(stream, 0);
            }
            SMLogging.LogV("Service thread for {0} is exiting...", streamID);
        }

        /// <summary>
        /// Exchanges one ALMuxInitializer each way to split the IDs. The master offers 0 to
        /// 2147483647 and expects the slave's reply to exceed that. The slave rejects
        /// uint.MaxValue, which would leave it no IDs, and replies with the maximum plus one.
        /// Example: the master sends 2147483647, and the slave replies 2147483648 and takes
        /// 2147483648 to 4294967295.
        /// </summary>
        private bool _DoMuxerInitializationAsMaster(bool master)
        {
            if (master)
            {
                _myStreamIDMin = 0u;
                _myStreamIDMax = 2147483647u;
                var initializer = new ALMuxInitializer(uint.MaxValue, _myStreamIDMax);
                // Casting through int keeps the bit pattern: uint.MaxValue becomes -1, is swapped,
                // and casts back to the same 32 bits.
                initializer.concurrentStreams = (uint)IPAddress.HostToNetworkOrder((int)initializer.concurrentStreams);
                initializer.streamIDMax = (uint)IPAddress.HostToNetworkOrder((int)initializer.streamIDMax);
                if (!_WriteToUnderlyingMedium(_MuxInitializerToByteArray(initializer)))
                {
                    return false;
                }
                byte[] bytes;
                if ((bytes = _ReadFromUnderlyingMedium(Marshal.SizeOf(initializer))) == null)
                {
                    return false;
                }
                initializer = _ByteArrayToMuxInitializer(bytes);
                initializer.streamIDMax = (uint)IPAddress.NetworkToHostOrder((int)initializer.streamIDMax);
                initializer.concurrentStreams = (uint)IPAddress.NetworkToHostOrder((int)initializer.concurrentStreams);
                // A reply at or below our own maximum would overlap our range, so the handshake
                // fails.
                if (_myStreamIDMax >= initializer.streamIDMax)
                {
                    SMLogging.Log("Muxer initialization error: slave claimed {0} vs. our max {1}", initializer.streamIDMax, _myStreamIDMax);
                    return false;
                }
                SMLogging.Log("Muxer initialized as master: streams {0}-{1}, Slave took {2}-{3}", _myStreamIDMin, _myStreamIDMax, initializer.streamIDMax, uint.MaxValue);
            }
            else
            {
                var initializer = default(ALMuxInitializer);
                byte[] bytes;
                if ((bytes = _ReadFromUnderlyingMedium(Marshal.SizeOf(initializer))) == null)
                {
                    return false;
                }
                initializer = _ByteArrayToMuxInitializer(bytes);
                initializer.streamIDMax = (uint)IPAddress.NetworkToHostOrder((int)initializer.streamIDMax);
                initializer.concurrentStreams = (uint)IPAddress.NetworkToHostOrder((int)initializer.concurrentStreams);
                if (initializer.streamIDMax == uint.MaxValue)
                {
                    SMLogging.Log("Muxer initialization error: master claimed all the stream ids");
                    return false;
                }
                var streamIDMax = initializer.streamIDMax;
                // Cannot overflow, because uint.MaxValue was rejected above.
                initializer.streamIDMax++;
                var reply = initializer;
                reply.streamIDMax = (uint)IPAddress.HostToNetworkOrder((int)reply.streamIDMax);
                reply.concurrentStreams = (uint)IPAddress.HostToNetworkOrder((int)reply.concurrentStreams);
                if (!_WriteToUnderlyingMedium(_MuxInitializerToByteArray(reply)))
                {
                    return false;
                }
                _myStreamIDMin = initializer.streamIDMax;
                _myStreamIDMax = uint.MaxValue;
                SMLogging.Log("Muxer initialized as slave: master {0}-{1} slave took {2}-{3}", 0, streamIDMax, _myStreamIDMin, _myStreamIDMax);
            }
            // Both roles start handing out IDs at the bottom of their range.
            _myStreamIDNext = _myStreamIDMin;
            // First Set of the wait handle; writes are allowed only from this point on.
            _underlyingMediumLock.Set();
            return true;
        }

        /// <summary>
        /// Marshals the struct through an unmanaged buffer into its 8-byte in-memory layout. The
        /// caller must already have swapped the fields to network order.
        /// </summary>
        private byte[] _MuxInitializerToByteArray(ALMuxInitializer initializer)
        {
            var size = Marshal.SizeOf(initializer);
            var bytes = new byte[size];
            var pointer = Marshal.AllocHGlobal(size);
            Marshal.StructureToPtr(initializer, pointer, true);
            Marshal.Copy(pointer, bytes, 0, size);
            Marshal.FreeHGlobal(pointer);
            return bytes;
        }

        /// <summary>
        /// Inverse of _MuxInitializerToByteArray. bytes must hold at least
        /// Marshal.SizeOf(ALMuxInitializer) bytes, and the fields come back still in network order.
        /// </summary>
        private ALMuxInitializer _ByteArrayToMuxInitializer(byte[] bytes)
        {
            var structure = default(ALMuxInitializer);
            var size = Marshal.SizeOf(structure);
            var pointer = Marshal.AllocHGlobal(size);
            Marshal.Copy(bytes, 0, pointer, size);
            structure = (ALMuxInitializer)Marshal.PtrToStructure(pointer, structure.GetType());
            Marshal.FreeHGlobal(pointer);
            return structure;
        }

        private byte[] _MuxHeaderToByteArray(ALMuxedChunkHeader header)
        {
            var size = Marshal.SizeOf(header);
            var bytes = new byte[size];
            var pointer = Marshal.AllocHGlobal(size);
            Marshal.StructureToPtr(header, pointer, true);
            Marshal.Copy(pointer, bytes, 0, size);
            Marshal.FreeHGlobal(pointer);
            return bytes;
        }

        private ALMuxedChunkHeader _ByteArrayToMuxHeader(byte[] bytes)
        {
            var structure = default(ALMuxedChunkHeader);
            var size = Marshal.SizeOf(structure);
            var pointer = Marshal.AllocHGlobal(size);
            Marshal.Copy(bytes, 0, pointer, size);
            structure = (ALMuxedChunkHeader)Marshal.PtrToStructure(pointer, structure.GetType());
            Marshal.FreeHGlobal(pointer);
            return structure;
        }

        private bool _WriteToUnderlyingMedium(byte[] bytes)
        {
            return _WriteToUnderlyingMedium(bytes, bytes.Length);
        }

        /// <summary>
        /// Forwards to the provider without taking _underlyingMediumLock; once the muxer is
        /// running, the caller is responsible for holding it.
        /// </summary>
        private bool _WriteToUnderlyingMedium(byte[] bytes, int length)
        {
            return _securityProvider.WriteData(ref bytes, length);
        }

        /// <summary>
        /// Returns a new array of exactly length bytes, or null if the provider reports failure;
        /// the handshake and the reader thread abort on null.
        /// </summary>
        private byte[] _ReadFromUnderlyingMedium(int length)
        {
            var bytes = new byte[length];
            return _securityProvider.ReadData(ref bytes, length) ? bytes : null;
        }

        /// <summary>
        /// Reserves the first free ID at or after _myStreamIDNext and below _myStreamIDMax,
        /// registers the stream and starts its service thread. Returns null if the search finds
        /// nothing. Example: next is 5 and IDs 5 and 6 are in use, so the stream gets 7 and next
        /// becomes 6.
        /// </summary>
        public ALStream NewStreamWithName(string name)
        {
            ALStream stream = null;
            lock (_downStreamsByID)
            {
                long streamID = -1L;
                for (var candidateID = _myStreamIDNext; candidateID < _myStreamIDMax; candidateID++)
                {
                    // Only locally opened IDs need checking, since the peer's streams live in the
                    // other part of the ID space.
                    if (_downStreamsByID.ContainsKey(candidateID))
                    {
                        continue;
                    }
                    streamID = candidateID;
                    break;
                }
                _myStreamIDNext = (_myStreamIDNext == _myStreamIDMax) ? _myStreamIDMin : (_myStreamIDNext + 1);
                if (streamID == -1)
                {
                    SMLogging.Log("AutoLoader is out of stream ids");
                    return null;
                }
                SMLogging.LogV("Reserved new locally-initiated stream {0}", streamID);
                stream = new ALStream((uint)streamID, name);
                _downStreamsByID[(uint)streamID] = stream;
            }
            // Started after the lock is released, so thread creation does not hold up other users
            // of the table.
            _BeginServicingIncomingStream(stream);
            return stream;
        }

        /// <summary>
        /// Closing the downward pipe ends the service thread's read loop; that thread, not this
        /// one, sends the close notice. Once the muxer is interrupted this does nothing, since
        /// _SelfDestruct has already closed every stream.
        /// </summary>
        public void RemoveStream(ALStream stream)
        {
            if (_interrupted)
            {
                return;
            }
            stream._DownStream.Close();
        }

        /// <summary>
        /// Teardown that runs only once: the flag check under lock(this) lets only the first caller
        /// proceed. It closes the provider's stream, then calls _CloseRead and Close on both pipes
        /// of every stream, and empties both tables before raising the interrupted event.
        /// </summary>
        public void _SelfDestruct()
        {
            SMLogging.LogV("{0}: Destroying...", this);
            lock (this)
            {
                if (_interrupted)
                {
                    return;
                }
                _interrupted = true;
            }
            lock (_securityProvider)
            {
                _securityProvider._Stream().Close();
            }
            lock (_upStreamsByID)
            {
                foreach (uint streamID in _upStreamsByID.Keys)
                {
                    SMLogging.LogV("Preemptively closing (up): {0}", streamID);
                    var stream = _upStreamsByID[streamID];
                    stream._DownStream._CloseRead();
                    stream._DownStream.Close();
                    stream._UpStream._CloseRead();
                    stream._UpStream.Close();
                }
                _upStreamsByID.Clear();
            }
            lock (_downStreamsByID)
            {
                foreach (var streamID in _downStreamsByID.Keys)
                {
                    SMLogging.LogV("Preemptively closing (down): {0}", streamID);
                    var stream = _downStreamsByID[streamID];
                    stream._DownStream._CloseRead();
                    stream._DownStream.Close();
                    stream._UpStream._CloseRead();
                    stream._UpStream.Close();
                }
                _downStreamsByID.Clear();
            }
            ALStreamMuxerInterruptedEvent?.Invoke(this);
        }

        /// <summary>
        /// Handles one header on the reader thread. A close for a known stream tears that stream
        /// down. A close for an unknown ID, or data for an unknown ID inside our own range, is a
        /// protocol error. Data for an unknown ID outside our range opens a peer stream, and the
        /// payload is then copied to the stream's upward pipe.
        /// </summary>
        private void _ServiceUpstream(ALMuxedChunkHeader header)
        {
            var streamID = header.streamID;
            var isDownward = false;
            var stream = _GetStreamWithID(header.streamID, out isDownward);
            var isDirect = (stream != null) && (stream.Mode == ALStreamMode.ALStreamModeDirect);
            if (header.command == ALStreamCommands.ALStreamRemoteClose)
            {
                if (stream == null)
                {
                    SMLogging.Log("^^^ X [{0},{1}] unknown stream", header.streamID, (stream == null) ? "?" : (isDirect ? "d" : "i"));
                    _SelfDestruct();
                    return;
                }
                ALStreamMuxerStreamClosingEvent?.Invoke(this, stream);
                SMLogging.LogV("^^^ X [{0},{1}] {2} stream closing", header.streamID, isDirect ? "d" : "i", isDownward ? "outgoing" : "incoming");
                lock (_upStreamsByID)
                {
                    if (_upStreamsByID.ContainsKey(streamID))
                    {
                        _upStreamsByID.Remove(streamID);
                    }
                }
                lock (_downStreamsByID)
                {
                    if (_downStreamsByID.ContainsKey(streamID))
                    {
                        _downStreamsByID.Remove(streamID);
                    }
                }
                // closed only after leaving the tables, so the stream's service thread sends no close back
                stream._UpStream.Close();
                stream._DownStream.Close();
                // A close carries no payload, so only the 9 header bytes are counted.
                stream._AddMuxerOverheadBytes(ALMuxedChunkHeaderWireSize);
                return;
            }
            if (stream == null)
            {
                // IDs in our own range can only belong to streams we opened, so an unknown one
                // there means the peers disagree.
                if (header.streamID >= _myStreamIDMin && header.streamID <= _myStreamIDMax)
                {
                    SMLogging.Log("New incoming stream {0} collides with local range {1}-{2}", header.streamID, _myStreamIDMin, _myStreamIDMax);
                    _SelfDestruct();
                    return;
                }
                stream = new ALStream(header.streamID, "Incoming stream");
                lock (_upStreamsByID)
                {
                    _upStreamsByID[header.streamID] = stream;
                }
                SMLogging.LogV("^^^ * [{0},{1}] new incoming stream", header.streamID, isDirect ? "d" : "i");
                _BeginServicingIncomingStream(stream);
                ALStreamMuxerNewIncomingStreamEvent?.Invoke(this, stream);
            }
            uint readSize;
            // Copies the payload in pieces of at most _upBufferSize bytes: a 2500000-byte chunk is
            // read as 1000000, 1000000 and 500000. A zero-length chunk still opens a new stream,
            // and then this loop does not run at all.
            for (var i = 0u; i < header.chunkSize; i += readSize)
            {
                readSize = ((header.chunkSize - i) > _upBufferSize) ? _upBufferSize : (header.chunkSize - i);
                byte[] data;
                if ((data = _ReadFromUnderlyingMedium((int)readSize)) == null)
                {
                    SMLogging.Log("^^^ V [{0},{1}] Fail (upstream)", header.streamID, isDirect ? "d" : "i");
                    _SelfDestruct();
                    return;
                }
                SMLogging.LogV("^^^ V [{0},{1}] read {2}b of {3}b chunk data", header.streamID, isDirect ? "d" : "i", readSize, header.chunkSize);
                // If the stream's upward pipe blocks, every other stream stalls too, because this
                // is the only reader thread.
                stream._UpStream.Write(ref data, 0, (int)readSize);
                SMLogging.LogV("^^^ ^ [{0},{1}] wrote {2}b of {3}b chunk data", header.streamID, isDirect ? "d" : "i", readSize, header.chunkSize);
            }
            stream._AddMuxerOverheadBytes(ALMuxedChunkHeaderWireSize);
            // Raw bytes read counts the payload only; the 9 header bytes go to overhead.
            stream._AddRawBytesRead(header.chunkSize);
        }

        /// <summary>
        /// Called with header 0 from a stream's service thread once its downward pipe has closed.
        /// It writes an ALStreamRemoteClose header under the medium lock, then drops the ID from
        /// both tables so a later teardown skips it.
        /// </summary>
        private void _ServiceDownstream(ALStream stream, uint header)
        {
            var streamID = stream._StreamID;
            var bytesRead = 0;
            var isDirect = stream.Mode == ALStreamMode.ALStreamModeDirect;
            SMLogging.Log("VVV ^ [{0},{1}] reading for downstream", streamID, isDirect ? "d" : "i");
            ALMuxedChunkHeader chunkHeader;
            int headerSize;
            byte[] headerBytes;
            if (bytesRead == 0)
            {
                SMLogging.Log("VVV X [{0},{1}] stream closed locally", streamID, isDirect ? "d" : "i");
                var closeHeader = default(ALMuxedChunkHeader);
                closeHeader.streamID = streamID;
                closeHeader.command = ALStreamCommands.ALStreamRemoteClose;
                _underlyingMediumLock.WaitOne();
                if (!WriteChunkHeader(closeHeader))
                {
                    SMLogging.Log("VVV X [{0},{1}] failed to close stream", streamID, isDirect ? "d" : "i");
                    _SelfDestruct();
                    _underlyingMediumLock.Set();
                    return;
                }
                _underlyingMediumLock.Set();
                lock (_downStreamsByID)
                {
                    _downStreamsByID.Remove(streamID);
                }
                lock (_upStreamsByID)
                {
                    _upStreamsByID.Remove(streamID);
                }
            }
            else if (bytesRead == -1)
            {
                if (isDirect)
                {
                    SMLogging.Log("EAGAIN");
                    return;
                }
                SMLogging.Log("VVV ^ [{0},{1}] failed", streamID, isDirect ? "d" : "i");
                _SelfDestruct();
            }
            else
            {
                SMLogging.Log("VVV ^ [{0},{1}] read {2}b", streamID, isDirect ? "d" : "i", bytesRead);
                if (isDirect)
                {
                    header = (uint)bytesRead;
                }
                else
                {
                    if (header > _downBufferSize)
                    {
                        var newSize = header * 2u;
                        _downBuffer = new byte[newSize];
                        _downBufferSize = newSize;
                        SMLogging.Log("Reallocated downBuffer to {0}", newSize);
                    }
                    if ((_downBuffer = _ReadFromUnderlyingMedium((int)header)) == null)
                    {
                        SMLogging.Log("VVV ^ [{0},{1}] {2} reading {3} specified by stream header", streamID, isDirect ? "d" : "i", bytesRead, header);
                    }
                }
                chunkHeader = default(ALMuxedChunkHeader);
                chunkHeader.chunkSize = header;
                chunkHeader.streamID = streamID;
                headerSize = Marshal.SizeOf(chunkHeader);
                headerBytes = _MuxHeaderToByteArray(chunkHeader);
                if (!_WriteToUnderlyingMedium(headerBytes))
                {
                    SMLogging.Log("VVV V [{0},{1}] failed to write mux header to underlying medium", streamID, isDirect ? "d" : "i");
                    _SelfDestruct();
                    return;
                }
                SMLogging.Log("VVV V [{0},{1}] wrote mux header: [{2},{3}]", streamID, isDirect ? "d" : "i", chunkHeader.streamID, chunkHeader.chunkSize);
                if (!_WriteToUnderlyingMedium(_downBuffer, (int)chunkHeader.chunkSize))
                {
                    SMLogging.Log("VVV V [{0},{1}] write failed", streamID, isDirect ? "d" : "i");
                    _SelfDestruct();
                    return;
                }
                SMLogging.Log("VVV V [{0},{1}] wrote {2}b chunk data", streamID, isDirect ? "d" : "i", chunkHeader.chunkSize);
                stream._AddMuxerOverheadBytes((ulong)Marshal.SizeOf(chunkHeader));
                stream._AddRawBytesWritten((ulong)headerSize + chunkHeader.chunkSize);
            }
        }

        /// <summary>
        /// Checks the locally opened table first and sets isDownward only on a hit there. Otherwise
        /// it checks the peer table and returns null if neither holds the ID. Each table is locked
        /// separately, so the result can already be stale when returned.
        /// </summary>
        private ALStream _GetStreamWithID(uint streamID, out bool isDownward)
        {
            ALStream stream = null;
            isDownward = false;
            lock (_downStreamsByID)
            {
                if (_downStreamsByID.ContainsKey(streamID))
                {
                    stream = _downStreamsByID[streamID];
                }
            }
            if (stream != null)
            {
                isDownward = true;
            }
            else
            {
                lock (_upStreamsByID)
                {
                    if (_upStreamsByID.ContainsKey(streamID))
                    {
                        stream = _upStreamsByID[streamID];
                    }
                }
            }
            return stream;
        }
    }
}
