/*
 * CRC-32 (the IEEE 802.3 polynomial, reflected, as zip and PNG use it) of a file's bytes. The
 * image move of Version_1026 compares it with the checksum stored for that file.
 */
using System.IO;

namespace Altevan.Bio.ProtoCOL.Security
{
    public static class Crc32
    {
        private static readonly uint[] table = CreateTable();

        private static uint[] CreateTable()
        {
            uint[] result = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                {
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                }
                result[n] = c;
            }
            return result;
        }

        public static uint GetCheckSum(string filename)
        {
            uint crc = 0xFFFFFFFF;
            using (FileStream stream = File.OpenRead(filename))
            {
                byte[] buffer = new byte[65536];
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    for (int i = 0; i < read; i++)
                    {
                        crc = table[(crc ^ buffer[i]) & 0xFF] ^ (crc >> 8);
                    }
                }
            }
            return ~crc;
        }
    }
}
