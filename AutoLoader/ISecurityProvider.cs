/*
 * Abstract transport the muxer reads and writes through. It treats a true return as the full
 * length moved and false as fatal; _Stream exposes the underlying stream so it can be closed.
 */
using System.IO;

namespace AutoLoader
{
    public abstract class ISecurityProvider
    {
        public abstract bool InitializeSecurityOnStream(Stream stream, ALSecurityRole role);
        public abstract bool ReadData(ref byte[] bytes, int length);
        public abstract bool WriteData(ref byte[] bytes);
        public abstract bool WriteData(ref byte[] bytes, int length);

        public abstract Stream _Stream();
    }
}
