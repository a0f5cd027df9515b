/*
 * Computes a 16-bit CRC over strings or byte arrays using a 256-entry table for polynomial 0x1021.
 * The table is built once in the static constructor. Each CRC starts from 0xffff with no final
 * XOR, and the Validate methods compare a computed value against an expected one.
 */
using System;

namespace RaceManagement.Timing.Engine.Interface.MyLaps
{
    public static class CrcCalculator
    {
        private static readonly ushort[] Crc16Table;

        static CrcCalculator()
        {
            // Initialize CRC table
            Crc16Table = new ushort[256];
            InitializeTable();
        }
        private static void InitializeTable()
        {
            for (int i = 0; i < 256; i++)
            {
                // The byte goes into the top of the 16-bit register and runs through eight
                // shift-and-conditional-XOR steps; bits pushed above 16 are dropped by the ushort
                // cast.
                int entry = i << 8;
                for (int j = 0; j < 8; j++)
                {
                    entry = (entry << 1) ^ (((entry & 0x8000) != 0) ? 0x1021 : 0);
                }
                Crc16Table[i] = (ushort)entry;
            }
        }

        public static ushort CalcCrc16(string message)
        {
            int crc = 0xffff;
            for (int index = 0; index < message.Length; index++)
            {
                char c = message[index];
                // crc stays an int and gathers bits above 16, but only bits 8–15 index the table
                // and only the low 16 bits are returned, so chars below 256 give the same result
                // as the byte overload.
                crc = (Crc16Table[(crc >> 8) & 0xff] ^ (crc << 8)) ^ c;
            }

            return (ushort)crc;
        }

        public static ushort CalcCrc16(byte[] message)
        {
            // Length - 1 works because the range loop's end is inclusive; an empty array runs no
            // steps and returns 0xffff.
            return CalcCrc16(message, 0, message.Length - 1);
        }


        public static ushort CalcCrc16(byte[] message, int start, int length)
        {
            ushort crc = 0xffff;
            // The index runs from start through start + length inclusive, clamped to the last
            // element: start 2, length 3 reads indices 2 to 5.
            for (int index = start; index <= Math.Min(start + length, message.Length - 1); index++)
            {
                byte value = message[index];
                crc = (ushort)((Crc16Table[(crc >> 8) & 0xff] ^ (crc << 8)) ^ value);
            }

            return crc;
        }

        public static bool ValidateCrc(string message, ushort crc)
        {
            return CalcCrc16(message) == crc;
        }

        public static Tuple<bool, ushort, ushort> ValidateCrc(byte[] message, ushort expectedcrc)
        {
            var actualcrc = CalcCrc16(message);
            // The tuple holds the match flag, then the expected CRC, then the computed CRC.
            return Tuple.Create(expectedcrc == actualcrc, expectedcrc, actualcrc);
        }
    }
}
