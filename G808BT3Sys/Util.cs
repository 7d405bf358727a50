/*
 * Computes 32-bit CRCs bit by bit, most significant bit first; the Ethernet overloads fix the
 * polynomial and default the seed.
 */
using System;

namespace G808BT3Sys
{
    public static class Util
    {

        /// <summary>
        /// Each byte is XORed into the top eight bits and shifted out one bit at a time, XORing
        /// poly whenever a set bit leaves. Nothing is reflected and no final XOR is applied; empty
        /// data returns firstCRC unchanged.
        /// </summary>
        public static UInt32 CRC32(byte[] data, UInt32 poly, UInt32 firstCRC)
        {
            UInt32 crc = firstCRC;

            foreach (byte b in data)
            {
                crc ^= (uint)(b << 24);
                for (int i = 0; i < 8; i++)
                {
                    if ((crc & 0x80000000) != 0)
                        crc = (crc << 1) ^ poly;
                    else
                        crc <<= 1;
                }
            }

            return crc;
        }


        /// <summary>
        /// Seeded 0xFFFFFFFF, the start of G800Firmware's image CRC chain.
        /// </summary>
        public static UInt32 CRC32_Ethernet(byte[] data)
        {
            return CRC32_Ethernet(data, 0xFFFFFFFF);
        }

        /// <summary>
        /// Passing an earlier result as firstCRC continues one CRC across several buffers.
        /// </summary>
        public static UInt32 CRC32_Ethernet(byte[] data, UInt32 firstCRC)
        {
            return CRC32(data, 0x04C11DB7, firstCRC);
        }

    }
}
