/*
 * Copy extension methods between streams, with shortcuts that use a MemoryStream's backing buffer
 * directly.
 */
using System.IO;

namespace lanberex.MailServers
{
    static class StreamHelper
    {
        public static void CopyTo(this Stream src, Stream dest)
        {
            // A seekable source gets a buffer no larger than what remains, up to 8192 bytes.
            // Example: 3000 bytes left gives a 3000-byte buffer.
            byte[] buf = new byte[src.CanSeek ? System.Math.Min((int)(src.Length - src.Position), 8192) : 8192];
            int read;
            do
            {
                read = src.Read(buf, 0, buf.Length);
                dest.Write(buf, 0, read);
            }
            while (read != 0);
        }

        public static void CopyTo(this MemoryStream src, Stream dest)
        {
            // Writes straight from the backing buffer, so the source position does not move.
            dest.Write(src.GetBuffer(), (int)src.Position, (int)(src.Length - src.Position));
        }

        public static void CopyTo(this Stream src, MemoryStream dest)
        {
            if (src.CanSeek)
            {
                int pos = (int)dest.Position;
                int length = (int)(src.Length - src.Position) + pos;
                // Growing dest first lets the reads land directly in its buffer, and dest.Position
                // is left unchanged.
                dest.SetLength(length);

                while (pos < length)
                    pos += src.Read(dest.GetBuffer(), pos, length - pos);
            }
            else
                CopyTo(src, (Stream)dest);
        }
    }
}
