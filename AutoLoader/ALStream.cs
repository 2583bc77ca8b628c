/*
 * Wraps one logical data channel, identified by a numeric ID, that either moves bytes through a
 * pair of SMPipe objects or reads and writes a given System.IO.Stream directly; whether that
 * stream is null selects the path in every read and write. Writes can prefix the payload with its
 * length as a four-byte uint, and reads return a buffer of exactly the requested length. The byte
 * counters change only through the _Add methods; the class never updates them itself.
 */
using System;
using SMNativeUtils;
using SMUtilities;

namespace AutoLoader
{
	public class ALStream
	{
		/// <summary>
		/// Read side of the pipe path: ReadDataOfLength takes its bytes from here.
		/// </summary>
		SMPipe _upStream;
		/// <summary>
		/// Write side of the pipe path: WriteData puts its bytes here.
		/// </summary>
		SMPipe _downStream;
		/// <summary>
		/// When non-null it replaces the pipes for all reads and writes.
		/// </summary>
		System.IO.Stream _stream;
		uint _streamID;
		string _name;

		ALStreamMode _mode;
		
		ulong _rawBytesWritten;
		ulong _rawBytesRead;
		
		/// <summary>
		/// The muxer overhead bytes written on this stream (e.g., indexes, lengths in the protocol)
		/// </summary>
		ulong _muxerOverheadBytes;
			
		/// <summary>
		/// Pipe-based form: creates both pipes and substitutes a default name for null.
		/// </summary>
		public ALStream (uint streamID, string name)
		{
			_streamID = streamID;
			_name = name;
			_upStream = new SMPipe ();
			_downStream = new SMPipe ();
			_mode = ALStreamMode.ALStreamModeIndirect;
			
			if (_name == null)
				_name = "Unnamed stream";
		}
		
		/// <summary>
		/// Stream-based form: no pipes are created, so _UpStream and _DownStream return null.
		/// </summary>
		public ALStream (uint streamID, string name, System.IO.Stream stream)
		{
			_streamID = streamID;
			_name = name;
			_stream = stream;
			_mode = ALStreamMode.ALStreamModeIndirect;
		}
		
		/// <summary>
		/// Only stored here; no read or write in this class consults it.
		/// </summary>
		public ALStreamMode Mode
		{
			get
			{
				return _mode;
			}
			
			set
			{
				_mode = value;
			}
		}

		/// <summary>
		/// Returns a buffer of exactly length bytes, or null after logging on any failure. The
		/// stream path loops over partial reads and treats a zero return as end of data, while the
		/// pipe read is a single call that must succeed for the whole length.
		/// </summary>
		public byte[] ReadDataOfLength (int length)
		{
			byte[] bytes = new byte[length];
			
			try
			{
				if (_stream == null)
				{
					if (!_upStream.Read (ref bytes, 0, length))
						throw new System.IO.IOException (string.Format ("Failed to read from pipe: {0}: {1}",
						                                                this, SMNativeUtils.SMNativeUtilities.GetLastError()));
				}
				else
				{
					int bytesRead = 0;
					int incrementalRead = 0;
					
					while (bytesRead < length)
					{
						incrementalRead = _stream.Read (bytes, bytesRead, length - bytesRead);
						
						if (incrementalRead <= 0)
							throw new System.IO.IOException (string.Format ("Failed to read from stream: {0}", this));
						
						bytesRead += incrementalRead;
					}
				}
			}
			catch (Exception e)
			{
				SMLogging.Log ("Exception in ReadDataOfLength {0}: {1}", _streamID, e);
				return null;
			}
			
			return bytes;
		}

		public bool WriteData (ref byte[] bytes)
		{
			return WriteData (ref bytes, 0, bytes.Length);
		}

		public bool WriteData (ref byte[] bytes, int offset, int length)
		{
			return WriteData (ref bytes, offset, length, true);
		}

		/// <summary>
		/// The optional header is the length as a four-byte uint in native byte order, written
		/// before the payload; for example, 300 bytes are preceded by the four bytes of 300u.
		/// Errors on either path are logged and turned into false.
		/// </summary>
		public bool WriteData (ref byte[] bytes, int offset, int length, bool includeHeader)
		{
			bool success = true;
			
			try
			{
				byte[] lengthBytes = BitConverter.GetBytes ((uint)length);
				
				if (_stream == null)
				{
					if (includeHeader &&
					    !_downStream.Write (ref lengthBytes, 0, lengthBytes.Length))
						throw new System.IO.IOException (string.Format ("Failed to write header to pipe: {0}: {1}",
						                                                this, SMNativeUtils.SMNativeUtilities.GetLastError()));
					
					if (!_downStream.Write (ref bytes, offset, length))
						throw new System.IO.IOException (string.Format ("Failed to write header to pipe: {0}: {1}",
						                                                this, SMNativeUtils.SMNativeUtilities.GetLastError()));
				}
				else
				{
					try
					{
						if (includeHeader)
							_stream.Write (lengthBytes, 0, lengthBytes.Length);
						
						_stream.Write (bytes, offset, length);
					}
					catch (Exception e)
					{
						SMLogging.Log ("Exception in WriteData {0}: {1}", _streamID, e);
						
						success = false;
					}
				}
			}
			catch (Exception e)
			{
				SMLogging.Log ("Exception in WriteData {0}: {1}", _streamID, e);
				success = false;
			}
			
			return success;
		}
		
		public SMPipe _UpStream
		{
			get
			{
				return _upStream;
			}
		}
		
		public SMPipe _DownStream
		{
			get
			{
				return _downStream;
			}
		}
		
		public System.IO.Stream _Stream
		{
			get
			{
				return _stream;
			}
		}
		
		public uint _StreamID
		{
			get
			{
				return _streamID;
			}
		}
		
		public ulong RawBytesWritten
		{
			get
			{
				return _rawBytesWritten;
			}
		}
		
		/// <summary>
		/// These counters are ulong and only grow; nothing here resets them.
		/// </summary>
		public void _AddRawBytesWritten (ulong rawBytesWritten)
		{
			_rawBytesWritten += rawBytesWritten;
		}
		
		public ulong RawBytesRead
		{
			get
			{
				return _rawBytesRead;
			}
		}
		
		public void _AddRawBytesRead (ulong rawBytesRead)
		{
			_rawBytesRead += rawBytesRead;
		}
		
		public ulong MuxerOverheadBytes
		{
			get
			{
				return _muxerOverheadBytes;
			}
		}
		
		public void _AddMuxerOverheadBytes (ulong muxerOverhead)
		{
			_muxerOverheadBytes += muxerOverhead;
		}
	}
}
