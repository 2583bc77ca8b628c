/*
 * Marks a stream as direct or indirect; the muxer reads it per stream.
 */
namespace AutoLoader
{
    public enum ALStreamMode
    {
        ALStreamModeIndirect,
        ALStreamModeDirect
    }
}
