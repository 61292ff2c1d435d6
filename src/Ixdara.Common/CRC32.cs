/*
 * Computes the CRC-32 of a byte array using a 256-entry table built once when the class loads;
 * Compute starts from all ones, folds in each byte and inverts the result.
 */
using System;

namespace Ixdara.Common
{
    /// <summary>
    /// Computes the standard CRC-32 (polynomial 0xEDB88320, reflected).
    /// </summary>
    public static class CRC32
    {
        private static readonly UInt32[] table_ = CreateTable();

        public static UInt32 Compute(byte[] bytes)
        {
            UInt32 crc = 0xFFFFFFFF;
            foreach (byte b in bytes)
            {
                crc = table_[(crc ^ b) & 0xFF] ^ (crc >> 8);
            }
            return ~crc;
        }

        private static UInt32[] CreateTable()
        {
            UInt32[] table = new UInt32[256];
            for (UInt32 i = 0; i < 256; ++i)
            {
                UInt32 entry = i;
                for (int bit = 0; bit < 8; ++bit)
                {
                    // Shifts the entry right one bit and XORs in the reflected polynomial whenever
                    // the bit shifted out was set.
                    entry = (entry & 1) != 0 ? 0xEDB88320 ^ (entry >> 1) : entry >> 1;
                }
                table[i] = entry;
            }
            return table;
        }
    }
}
