/*
 * Implements ISecurityProvider with no encryption: it keeps the given stream and passes reads and
 * writes straight through, turning stream failures and exceptions into false.
 */
using System;
using System.IO;

using SMUtilities;

namespace AutoLoader
{
    class ALNoSecurityProvider : ISecurityProvider
    {
        private Stream _stream = null;

        /// <summary>
        /// Accepts either role and negotiates nothing, so it always succeeds.
        /// </summary>
        public override bool InitializeSecurityOnStream(Stream stream, ALSecurityRole role)
        {
            _stream = stream;
            return true;
        }

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than asked, filling bytes from index 0
        /// until length bytes have arrived. Example: a read of 8 bytes that arrives as 5 and then 3
        /// succeeds. A 0 return (end of stream) or an exception gives false.
        /// </summary>
        public override bool ReadData(ref byte[] bytes, int length)
        {
            int bytesReceived = 0;

            try
            {
                while (bytesReceived < length)
                {
                    int bytesRead = _stream.Read(bytes, bytesReceived, length - bytesReceived);
                    if (bytesRead <= 0)
                    {
                        SMLogging.Log("ReadData failed prematurely ({0}/{1})", bytesReceived, length);
                        return false;
                    }

                    bytesReceived += bytesRead;
                }
            }
            catch (Exception e)
            {
                SMLogging.Log("ReadData exception: {0}: {1}", length, e);
                return false;
            }

            return (bytesReceived == length);
        }

        public override bool WriteData(ref byte[] bytes)
        {
            return WriteData(ref bytes, bytes.Length);
        }

        /// <summary>
        /// Writes from offset 0 of bytes; any exception is logged and reported as false.
        /// </summary>
        public override bool WriteData(ref byte[] bytes, int length)
        {
            try
            {
                _stream.Write(bytes, 0, length);
            }
            catch (Exception e)
            {
                SMLogging.Log("WriteData exception: {0}: {1}", bytes.Length, e);
                return false;
            }

            return true;
        }

        public override Stream _Stream()
        {
            return _stream;
        }
    }
}
