/*
 * Copies a stream's remaining bytes into another, chunk by chunk, until a read returns zero.
 */
using System.IO;

namespace System
{
    public static class StreamExtensions
    {
        public static void CopyTo(this Stream src, Stream dest)
        {
            // Seekable sources get a buffer sized to the remaining bytes, at most 8192.
            var length = src.CanSeek ? (int)Math.Min(src.Length - src.Position, 8192) : 8192;
            var buffer = new byte[length];
            int read;
            do
            {
                read = src.Read(buffer, 0, buffer.Length);
                dest.Write(buffer, 0, read);
            } while (read != 0);
        }
    }
}
