using System;
using System.Threading;

namespace SMNativeUtils
{
    /// <summary>
    /// An in-process byte pipe: one side writes, the other reads what was written, in order.
    /// </summary>
    public class SMPipe
    {
        private byte[] _buffer = new byte[16384];
        private int _start = 0;
        private int _count = 0;
        private bool _writeClosed = false;
        private bool _readClosed = false;

        public bool Write(ref byte[] bytes, int offset, int length)
        {
            lock (this)
            {
                if (_writeClosed || _readClosed)
                    return false;

                if (_start + _count + length > _buffer.Length)
                {
                    byte[] target = (_count + length > _buffer.Length) ? new byte[Math.Max(_buffer.Length * 2, _count + length)] : _buffer;
                    Buffer.BlockCopy(_buffer, _start, target, 0, _count);
                    _buffer = target;
                    _start = 0;
                }

                Buffer.BlockCopy(bytes, offset, _buffer, _start + _count, length);
                _count += length;
                Monitor.PulseAll(this);
                return true;
            }
        }

        /// <summary>
        /// Blocks until exactly length bytes are copied; false when the pipe closes first.
        /// </summary>
        public bool Read(ref byte[] bytes, int offset, int length)
        {
            lock (this)
            {
                while (_count < length && !_writeClosed && !_readClosed)
                    Monitor.Wait(this);

                if (_readClosed || _count < length)
                    return false;

                Buffer.BlockCopy(_buffer, _start, bytes, offset, length);
                _start += length;
                _count -= length;
                return true;
            }
        }

        /// <summary>
        /// Ends the writing side: a reader still gets what was written, then false.
        /// </summary>
        public void Close()
        {
            lock (this)
            {
                _writeClosed = true;
                Monitor.PulseAll(this);
            }
        }

        /// <summary>
        /// Ends the reading side at once: a blocked Read returns false, later writes fail.
        /// </summary>
        public void _CloseRead()
        {
            lock (this)
            {
                _readClosed = true;
                Monitor.PulseAll(this);
            }
        }
    }
}
