// The framing of the host's two channels, for the stand-ins: a 4-byte length (BitConverter), then the bytes.
using System;
using System.IO;

namespace TalroNix.ElleRix.Stubs
{
    static class Framing
    {
        public static byte[] Read(Stream stream)
        {
            var length = ReadExactly(stream, 4);
            return length == null ? null : ReadExactly(stream, BitConverter.ToInt32(length, 0));
        }

        public static void Write(Stream stream, byte[] bytes)
        {
            stream.Write(BitConverter.GetBytes(bytes.Length), 0, 4);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }

        static byte[] ReadExactly(Stream stream, int count)
        {
            var bytes = new byte[count];
            for (int read, done = 0; done < count; done += read)
            {
                if ((read = stream.Read(bytes, done, count - done)) == 0) return null;
            }
            return bytes;
        }
    }
}
