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
        public delegate void ALStreamMuxerNewIncomingStreamHandler(ALStreamMuxer muxer, ALStream stream);

        public delegate void ALStreamMuxerStreamClosingHandler(ALStreamMuxer muxer, ALStream stream);

        public delegate void ALStreamMuxerInterruptedHandler(ALStreamMuxer muxer);

        private struct ALMuxInitializer
        {
            public uint concurrentStreams;

            public uint streamIDMax;

            public ALMuxInitializer(uint c, uint s)
            {
                concurrentStreams = c;
                streamIDMax = s;
            }
        }

        private struct ALMuxedChunkHeader
        {
            public uint streamID;

            public ALStreamCommands command;

            public uint chunkSize;
        }

        // what a chunk header takes on the medium, as WriteChunkHeader writes it: command, stream id, size
        private const uint ALMuxedChunkHeaderWireSize = sizeof(sbyte) + sizeof(uint) + sizeof(uint);

        private enum ALStreamCommands : sbyte
        {
            ALStreamFatalError = -1,
            ALStreamDataPacket = 0,
            ALStreamLocalClose = 1,
            ALStreamRemoteClose = 2
        }

        private ISecurityProvider _securityProvider;

        private Dictionary<uint, ALStream> _downStreamsByID;

        private Dictionary<uint, ALStream> _upStreamsByID;

        private uint _myStreamIDMin;

        private uint _myStreamIDMax;

        private uint _myStreamIDNext;

        private byte[] _downBuffer;

        private uint _downBufferSize;

        private byte[] _upBuffer;

        private uint _upBufferSize;

        private bool _interrupted;

        private readonly EventWaitHandle _underlyingMediumLock = new EventWaitHandle(false, EventResetMode.AutoReset);

        public event ALStreamMuxer.ALStreamMuxerNewIncomingStreamHandler ALStreamMuxerNewIncomingStreamEvent;

        public event ALStreamMuxer.ALStreamMuxerStreamClosingHandler ALStreamMuxerStreamClosingEvent;

        public event ALStreamMuxer.ALStreamMuxerInterruptedHandler ALStreamMuxerInterruptedEvent;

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

        public bool StartAsMaster(bool master)
        {
            if (_DoMuxerInitializationAsMaster(master))
            {
                _upBufferSize = 1000000u;
                _upBuffer = new byte[_upBufferSize];
                _downBufferSize = 1000000u;
                _downBuffer = new byte[_downBufferSize];
                _StartReadingIncomingData();
                return true;
            }
            return false;
        }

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
                var aLMuxedChunkHeader = ReadChunkHeader();
                if (_interrupted)
                {
                    break;
                }
                if (aLMuxedChunkHeader.command == ALStreamCommands.ALStreamFatalError)
                {
                    SMLogging.Log("Encountered an error reading a muxed chunk header for incoming data.");
                    _SelfDestruct();
                    break;
                }
                _ServiceUpstream(aLMuxedChunkHeader);
            }
            SMLogging.Log("{0}: Read incoming data exiting...", this);
        }

        private ALMuxedChunkHeader ReadChunkHeader()
        {
            var result = default(ALMuxedChunkHeader);
            result.command = ALStreamCommands.ALStreamDataPacket;
            var array = new byte[1];
            var array2 = new byte[4];
            var array3 = new byte[4];
            if (!_securityProvider.ReadData(ref array, array.Length))
            {
                result.command = ALStreamCommands.ALStreamFatalError;
            }
            else if (!_securityProvider.ReadData(ref array2, array2.Length))
            {
                result.command = ALStreamCommands.ALStreamFatalError;
            }
            else if (!_securityProvider.ReadData(ref array3, array3.Length))
            {
                result.command = ALStreamCommands.ALStreamFatalError;
            }
            if (result.command != ALStreamCommands.ALStreamFatalError)
            {
                result.command = (ALStreamCommands)(sbyte)array[0];
                result.streamID = (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(array2, 0));
                result.chunkSize = (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(array3, 0));
            }
            return result;
        }

        private bool WriteChunkHeader(ALMuxedChunkHeader header)
        {
            var aLMuxedChunkHeader = header;
            aLMuxedChunkHeader.streamID = (uint)IPAddress.HostToNetworkOrder((int)aLMuxedChunkHeader.streamID);
            aLMuxedChunkHeader.chunkSize = (uint)IPAddress.HostToNetworkOrder((int)aLMuxedChunkHeader.chunkSize);
            var flag = true;
            var array = new[]
            {
                (byte)(sbyte)aLMuxedChunkHeader.command
            };
            var bytes = BitConverter.GetBytes(aLMuxedChunkHeader.streamID);
            var bytes2 = BitConverter.GetBytes(aLMuxedChunkHeader.chunkSize);
            flag = _securityProvider.WriteData(ref array, array.Length);
            if (flag)
            {
                flag = _securityProvider.WriteData(ref bytes, bytes.Length);
            }
            if (flag)
            {
                flag = _securityProvider.WriteData(ref bytes2, bytes2.Length);
            }
            return flag;
        }

        private void _BeginServicingIncomingStream(ALStream stream)
        {
            new Thread(_ServiceIncomingStream)
            {
                Name = string.Format("Service for Stream {0}", stream._StreamID)
            }.Start(stream);
        }

        private void _ServiceIncomingStream(object theObject)
        {
            var aLStream = (ALStream)theObject;
            var streamID = aLStream._StreamID;
            SMLogging.LogV("Service thread for {0} has started...", streamID);
            var flag = aLStream.Mode == ALStreamMode.ALStreamModeDirect;
            var array = new byte[4];
            var array2 = new byte[16384];
            while (aLStream._DownStream.Read(ref array, 0, 4))
            {
                var num = BitConverter.ToUInt32(array, 0);
                SMLogging.LogV("^^^ V [{0},{1}] read incoming header: {2}b...", streamID, flag ? "d" : "i", num);
                if (array2.Length < num)
                {
                    array2 = new byte[num];
                }
                if (!aLStream._DownStream.Read(ref array2, 0, (int)num))
                {
                    SMLogging.Log("^^^ V [{0},{1}] failed to read {2}b chunk data", streamID, flag ? "d" : "i", num);
                    break;
                }
                _underlyingMediumLock.WaitOne();
                ALMuxedChunkHeader aLMuxedChunkHeader = default;
                aLMuxedChunkHeader.command = ALStreamCommands.ALStreamDataPacket;
                aLMuxedChunkHeader.chunkSize = num;
                aLMuxedChunkHeader.streamID = streamID;
                var headerWritten = WriteChunkHeader(aLMuxedChunkHeader);
                SMLogging.LogV("VVV V [{0},{1}] wrote mux header: [{2}, {3}]", streamID, flag ? "d" : "i", aLMuxedChunkHeader.streamID, aLMuxedChunkHeader.chunkSize);
                if (!headerWritten || !_WriteToUnderlyingMedium(array2, (int)aLMuxedChunkHeader.chunkSize))
                {
                    SMLogging.Log("VVV V [{0},{1}] write failed", streamID, flag ? "d" : "i", num);
                    _SelfDestruct();
                    _underlyingMediumLock.Set();
                    return;
                }
                SMLogging.LogV("VVV V [{0},{1}] wrote {2}b chunk data", streamID, flag ? "d" : "i", aLMuxedChunkHeader.chunkSize);
                _underlyingMediumLock.Set();
                aLStream._AddMuxerOverheadBytes(ALMuxedChunkHeaderWireSize);
                aLStream._AddRawBytesWritten(ALMuxedChunkHeaderWireSize + aLMuxedChunkHeader.chunkSize);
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
                _ServiceDownstream(aLStream, 0);
            }
            SMLogging.LogV("Service thread for {0} is exiting...", streamID);
        }

        private bool _DoMuxerInitializationAsMaster(bool master)
        {
            if (master)
            {
                _myStreamIDMin = 0u;
                _myStreamIDMax = 2147483647u;
                var aLMuxInitializer = new ALMuxInitializer(uint.MaxValue, _myStreamIDMax);
                aLMuxInitializer.concurrentStreams = (uint)IPAddress.HostToNetworkOrder((int)aLMuxInitializer.concurrentStreams);
                aLMuxInitializer.streamIDMax = (uint)IPAddress.HostToNetworkOrder((int)aLMuxInitializer.streamIDMax);
                if (!_WriteToUnderlyingMedium(_MuxInitializerToByteArray(aLMuxInitializer)))
                {
                    return false;
                }
                byte[] bytes;
                if ((bytes = _ReadFromUnderlyingMedium(Marshal.SizeOf(aLMuxInitializer))) == null)
                {
                    return false;
                }
                aLMuxInitializer = _ByteArrayToMuxInitializer(bytes);
                aLMuxInitializer.streamIDMax = (uint)IPAddress.NetworkToHostOrder((int)aLMuxInitializer.streamIDMax);
                aLMuxInitializer.concurrentStreams = (uint)IPAddress.NetworkToHostOrder((int)aLMuxInitializer.concurrentStreams);
                if (_myStreamIDMax >= aLMuxInitializer.streamIDMax)
                {
                    SMLogging.Log("Muxer initialization error: slave claimed {0} vs. our max {1}", aLMuxInitializer.streamIDMax, _myStreamIDMax);
                    return false;
                }
                SMLogging.Log("Muxer initialized as master: streams {0}-{1}, Slave took {2}-{3}", _myStreamIDMin, _myStreamIDMax, aLMuxInitializer.streamIDMax, uint.MaxValue);
            }
            else
            {
                var aLMuxInitializer = default(ALMuxInitializer);
                byte[] bytes;
                if ((bytes = _ReadFromUnderlyingMedium(Marshal.SizeOf(aLMuxInitializer))) == null)
                {
                    return false;
                }
                aLMuxInitializer = _ByteArrayToMuxInitializer(bytes);
                aLMuxInitializer.streamIDMax = (uint)IPAddress.NetworkToHostOrder((int)aLMuxInitializer.streamIDMax);
                aLMuxInitializer.concurrentStreams = (uint)IPAddress.NetworkToHostOrder((int)aLMuxInitializer.concurrentStreams);
                if (aLMuxInitializer.streamIDMax == uint.MaxValue)
                {
                    SMLogging.Log("Muxer initialization error: master claimed all the stream ids");
                    return false;
                }
                var streamIDMax = aLMuxInitializer.streamIDMax;
                aLMuxInitializer.streamIDMax++;
                var reply = aLMuxInitializer;
                reply.streamIDMax = (uint)IPAddress.HostToNetworkOrder((int)reply.streamIDMax);
                reply.concurrentStreams = (uint)IPAddress.HostToNetworkOrder((int)reply.concurrentStreams);
                if (!_WriteToUnderlyingMedium(_MuxInitializerToByteArray(reply)))
                {
                    return false;
                }
                _myStreamIDMin = aLMuxInitializer.streamIDMax;
                _myStreamIDMax = uint.MaxValue;
                SMLogging.Log("Muxer initialized as slave: master {0}-{1} slave took {2}-{3}", 0, streamIDMax, _myStreamIDMin, _myStreamIDMax);
            }
            _myStreamIDNext = _myStreamIDMin;
            _underlyingMediumLock.Set();
            return true;
        }

        private byte[] _MuxInitializerToByteArray(ALMuxInitializer initializer)
        {
            var num = Marshal.SizeOf(initializer);
            var array = new byte[num];
            var intPtr = Marshal.AllocHGlobal(num);
            Marshal.StructureToPtr(initializer, intPtr, true);
            Marshal.Copy(intPtr, array, 0, num);
            Marshal.FreeHGlobal(intPtr);
            return array;
        }

        private ALMuxInitializer _ByteArrayToMuxInitializer(byte[] bytes)
        {
            var structure = default(ALMuxInitializer);
            var num = Marshal.SizeOf(structure);
            var intPtr = Marshal.AllocHGlobal(num);
            Marshal.Copy(bytes, 0, intPtr, num);
            structure = (ALMuxInitializer)Marshal.PtrToStructure(intPtr, structure.GetType());
            Marshal.FreeHGlobal(intPtr);
            return structure;
        }

        private byte[] _MuxHeaderToByteArray(ALMuxedChunkHeader header)
        {
            var num = Marshal.SizeOf(header);
            var array = new byte[num];
            var intPtr = Marshal.AllocHGlobal(num);
            Marshal.StructureToPtr(header, intPtr, true);
            Marshal.Copy(intPtr, array, 0, num);
            Marshal.FreeHGlobal(intPtr);
            return array;
        }

        private ALMuxedChunkHeader _ByteArrayToMuxHeader(byte[] bytes)
        {
            var structure = default(ALMuxedChunkHeader);
            var num = Marshal.SizeOf(structure);
            var intPtr = Marshal.AllocHGlobal(num);
            Marshal.Copy(bytes, 0, intPtr, num);
            structure = (ALMuxedChunkHeader)Marshal.PtrToStructure(intPtr, structure.GetType());
            Marshal.FreeHGlobal(intPtr);
            return structure;
        }

        private bool _WriteToUnderlyingMedium(byte[] bytes)
        {
            return _WriteToUnderlyingMedium(bytes, bytes.Length);
        }

        private bool _WriteToUnderlyingMedium(byte[] bytes, int length)
        {
            return _securityProvider.WriteData(ref bytes, length);
        }

        private byte[] _ReadFromUnderlyingMedium(int length)
        {
            var array = new byte[length];
            return _securityProvider.ReadData(ref array, length) ? array : null;
        }

        public ALStream NewStreamWithName(string name)
        {
            ALStream aLStream = null;
            lock (_downStreamsByID)
            {
                long num = -1L;
                for (var num2 = _myStreamIDNext; num2 < _myStreamIDMax; num2++)
                {
                    if (_downStreamsByID.ContainsKey(num2))
                    {
                        continue;
                    }
                    num = num2;
                    break;
                }
                _myStreamIDNext = (_myStreamIDNext == _myStreamIDMax) ? _myStreamIDMin : (_myStreamIDNext + 1);
                if (num == -1)
                {
                    SMLogging.Log("AutoLoader is out of stream ids");
                    return null;
                }
                SMLogging.LogV("Reserved new locally-initiated stream {0}", num);
                aLStream = new ALStream((uint)num, name);
                _downStreamsByID[(uint)num] = aLStream;
            }
            _BeginServicingIncomingStream(aLStream);
            return aLStream;
        }

        public void RemoveStream(ALStream stream)
        {
            if (_interrupted)
            {
                return;
            }
            stream._DownStream.Close();
        }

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
                foreach (uint item in _upStreamsByID.Keys)
                {
                    SMLogging.LogV("Preemptively closing (up): {0}", item);
                    var aLStream = _upStreamsByID[item];
                    aLStream._DownStream._CloseRead();
                    aLStream._DownStream.Close();
                    aLStream._UpStream._CloseRead();
                    aLStream._UpStream.Close();
                }
                _upStreamsByID.Clear();
            }
            lock (_downStreamsByID)
            {
                foreach (var item2 in _downStreamsByID.Keys)
                {
                    SMLogging.LogV("Preemptively closing (down): {0}", item2);
                    var aLStream2 = _downStreamsByID[item2];
                    aLStream2._DownStream._CloseRead();
                    aLStream2._DownStream.Close();
                    aLStream2._UpStream._CloseRead();
                    aLStream2._UpStream.Close();
                }
                _downStreamsByID.Clear();
            }
            ALStreamMuxerInterruptedEvent?.Invoke(this);
        }

        private void _ServiceUpstream(ALMuxedChunkHeader header)
        {
            var streamID = header.streamID;
            var isDownward = false;
            var aLStream = _GetStreamWithID(header.streamID, out isDownward);
            var flag = (aLStream != null) && (aLStream.Mode == ALStreamMode.ALStreamModeDirect);
            if (header.command == ALStreamCommands.ALStreamRemoteClose)
            {
                if (aLStream == null)
                {
                    SMLogging.Log("^^^ X [{0},{1}] unknown stream", header.streamID, (aLStream == null) ? "?" : (flag ? "d" : "i"));
                    _SelfDestruct();
                    return;
                }
                ALStreamMuxerStreamClosingEvent?.Invoke(this, aLStream);
                SMLogging.LogV("^^^ X [{0},{1}] {2} stream closing", header.streamID, flag ? "d" : "i", isDownward ? "outgoing" : "incoming");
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
                aLStream._UpStream.Close();
                aLStream._DownStream.Close();
                aLStream._AddMuxerOverheadBytes(ALMuxedChunkHeaderWireSize);
                return;
            }
            if (aLStream == null)
            {
                if (header.streamID >= _myStreamIDMin && header.streamID <= _myStreamIDMax)
                {
                    SMLogging.Log("New incoming stream {0} collides with local range {1}-{2}", header.streamID, _myStreamIDMin, _myStreamIDMax);
                    _SelfDestruct();
                    return;
                }
                aLStream = new ALStream(header.streamID, "Incoming stream");
                lock (_upStreamsByID)
                {
                    _upStreamsByID[header.streamID] = aLStream;
                }
                SMLogging.LogV("^^^ * [{0},{1}] new incoming stream", header.streamID, flag ? "d" : "i");
                _BeginServicingIncomingStream(aLStream);
                ALStreamMuxerNewIncomingStreamEvent?.Invoke(this, aLStream);
            }
            uint num;
            for (var i = 0u; i < header.chunkSize; i += num)
            {
                num = ((header.chunkSize - i) > _upBufferSize) ? _upBufferSize : (header.chunkSize - i);
                byte[] array;
                if ((array = _ReadFromUnderlyingMedium((int)num)) == null)
                {
                    SMLogging.Log("^^^ V [{0},{1}] Fail (upstream)", header.streamID, flag ? "d" : "i");
                    _SelfDestruct();
                    return;
                }
                SMLogging.LogV("^^^ V [{0},{1}] read {2}b of {3}b chunk data", header.streamID, flag ? "d" : "i", num, header.chunkSize);
                aLStream._UpStream.Write(ref array, 0, (int)num);
                SMLogging.LogV("^^^ ^ [{0},{1}] wrote {2}b of {3}b chunk data", header.streamID, flag ? "d" : "i", num, header.chunkSize);
            }
            aLStream._AddMuxerOverheadBytes(ALMuxedChunkHeaderWireSize);
            aLStream._AddRawBytesRead(header.chunkSize);
        }

        private void _ServiceDownstream(ALStream stream, uint header)
        {
            var streamID = stream._StreamID;
            var num = 0;
            var flag = stream.Mode == ALStreamMode.ALStreamModeDirect;
            SMLogging.Log("VVV ^ [{0},{1}] reading for downstream", streamID, flag ? "d" : "i");
            ALMuxedChunkHeader aLMuxedChunkHeader;
            int num2;
            byte[] array;
            if (num == 0)
            {
                SMLogging.Log("VVV X [{0},{1}] stream closed locally", streamID, flag ? "d" : "i");
                var aLMuxedChunkHeader2 = default(ALMuxedChunkHeader);
                aLMuxedChunkHeader2.streamID = streamID;
                aLMuxedChunkHeader2.command = ALStreamCommands.ALStreamRemoteClose;
                _underlyingMediumLock.WaitOne();
                if (!WriteChunkHeader(aLMuxedChunkHeader2))
                {
                    SMLogging.Log("VVV X [{0},{1}] failed to close stream", streamID, flag ? "d" : "i");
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
            else if (num == -1)
            {
                if (flag)
                {
                    SMLogging.Log("EAGAIN");
                    return;
                }
                SMLogging.Log("VVV ^ [{0},{1}] failed", streamID, flag ? "d" : "i");
                _SelfDestruct();
            }
            else
            {
                SMLogging.Log("VVV ^ [{0},{1}] read {2}b", streamID, flag ? "d" : "i", num);
                if (flag)
                {
                    header = (uint)num;
                }
                else
                {
                    if (header > _downBufferSize)
                    {
                        var num3 = header * 2u;
                        _downBuffer = new byte[num3];
                        _downBufferSize = num3;
                        SMLogging.Log("Reallocated downBuffer to {0}", num3);
                    }
                    if ((_downBuffer = _ReadFromUnderlyingMedium((int)header)) == null)
                    {
                        SMLogging.Log("VVV ^ [{0},{1}] {2} reading {3} specified by stream header", streamID, flag ? "d" : "i", num, header);
                    }
                }
                aLMuxedChunkHeader = default(ALMuxedChunkHeader);
                aLMuxedChunkHeader.chunkSize = header;
                aLMuxedChunkHeader.streamID = streamID;
                num2 = Marshal.SizeOf(aLMuxedChunkHeader);
                array = _MuxHeaderToByteArray(aLMuxedChunkHeader);
                if (!_WriteToUnderlyingMedium(array))
                {
                    SMLogging.Log("VVV V [{0},{1}] failed to write mux header to underlying medium", streamID, flag ? "d" : "i");
                    _SelfDestruct();
                    return;
                }
                SMLogging.Log("VVV V [{0},{1}] wrote mux header: [{2},{3}]", streamID, flag ? "d" : "i", aLMuxedChunkHeader.streamID, aLMuxedChunkHeader.chunkSize);
                if (!_WriteToUnderlyingMedium(_downBuffer, (int)aLMuxedChunkHeader.chunkSize))
                {
                    SMLogging.Log("VVV V [{0},{1}] write failed", streamID, flag ? "d" : "i");
                    _SelfDestruct();
                    return;
                }
                SMLogging.Log("VVV V [{0},{1}] wrote {2}b chunk data", streamID, flag ? "d" : "i", aLMuxedChunkHeader.chunkSize);
                stream._AddMuxerOverheadBytes((ulong)Marshal.SizeOf(aLMuxedChunkHeader));
                stream._AddRawBytesWritten((ulong)num2 + aLMuxedChunkHeader.chunkSize);
            }
        }

        private ALStream _GetStreamWithID(uint streamID, out bool isDownward)
        {
            ALStream aLStream = null;
            isDownward = false;
            lock (_downStreamsByID)
            {
                if (_downStreamsByID.ContainsKey(streamID))
                {
                    aLStream = _downStreamsByID[streamID];
                }
            }
            if (aLStream != null)
            {
                isDownward = true;
            }
            else
            {
                lock (_upStreamsByID)
                {
                    if (_upStreamsByID.ContainsKey(streamID))
                    {
                        aLStream = _upStreamsByID[streamID];
                    }
                }
            }
            return aLStream;
        }
    }
}
