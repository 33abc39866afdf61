/*
 * Frames stdin/stdout messages as a 4-byte little-endian length followed by that many bytes. Read
 * accepts bodies from 2 bytes up to the limit, while Write caps replies at 1 MiB and flushes so
 * the reader gets the whole frame.
 */
using System.IO;
namespace BaskiDiz.Shared
{
    public static class NativeWire
    {
        public static byte[] Read(Stream stream, int limit = 8 * 1024 * 1024)
        {
            byte[] header = ReadExact(stream, 4);
            uint length = (uint)(header[0] | (header[1] << 8) | (header[2] << 16) | (header[3] << 24));
            // The uint and the int are compared as long, so a header such as 0xFFFFFFFF is
            // rejected before the cast to int.
            if (length < 2 || length > limit) throw new InvalidDataException("Aktarım boyutu geçersiz.");
            return ReadExact(stream, (int)length);
        }
        private static byte[] ReadExact(Stream s, int count)
        {
            byte[] data = new byte[count]; int offset = 0;
            while (offset < count)
            {
                int read = s.Read(data, offset, count - offset);
                if (read == 0) throw new EndOfStreamException("Eksik aktarım.");
                offset += read;
            }
            return data;
        }
        public static void Write(Stream s, byte[] bytes)
        {
            if (bytes.Length > 1024 * 1024) throw new InvalidDataException("Yanıt çok büyük.");
            int length = bytes.Length;
            s.Write(new[] { (byte)length, (byte)(length >> 8), (byte)(length >> 16), (byte)(length >> 24) }, 0, 4);
            s.Write(bytes, 0, length);
            s.Flush();
        }
    }
}
