// Decoder stand-in: writes and reads P3 records, the framing the timing engine's Tranx3 proxy
// parses (start byte, version, length, CRC-16, flags, record type, type/length/value fields, end
// byte, with marker bytes escaped).
using System;
using System.Collections.Generic;

namespace DecoderSimulator
{
    public static class P3Record
    {
        public const byte Sor = 0x8e;
        public const byte Eor = 0x8f;
        public const byte Esc = 0x8d;

        public const ushort Passing = 1;
        public const ushort Status = 2;
        public const ushort Version = 3;
        public const ushort Resend = 4;
        public const ushort Session = 21;
        public const ushort GetTime = 36;

        /// <summary>
        /// One field: its type and its little-endian value bytes.
        /// </summary>
        public static KeyValuePair<byte, byte[]> Field(byte type, byte[] value) => new KeyValuePair<byte, byte[]>(type, value);

        public static byte[] U8(byte v) => new[] { v };
        public static byte[] U16(ushort v) => BitConverter.GetBytes(v);
        public static byte[] U32(uint v) => BitConverter.GetBytes(v);
        public static byte[] U64(ulong v) => BitConverter.GetBytes(v);

        /// <summary>
        /// Builds an escaped record with one-byte field lengths.
        /// </summary>
        public static byte[] Build(ushort recordType, IEnumerable<KeyValuePair<byte, byte[]>> fields)
        {
            var body = new List<byte>();
            foreach (var field in fields)
            {
                body.Add(field.Key);
                body.Add((byte)field.Value.Length);
                body.AddRange(field.Value);
            }

            var record = new List<byte> { Sor, 0x02, 0, 0, 0, 0, 0, 0 };
            record.AddRange(U16(recordType));
            record.AddRange(body);
            record.Add(Eor);

            var raw = record.ToArray();
            raw[2] = (byte)raw.Length;
            raw[3] = (byte)(raw.Length >> 8);
            var crc = Crc16(raw);
            raw[4] = (byte)crc;
            raw[5] = (byte)(crc >> 8);

            var escaped = new List<byte> { raw[0] };
            for (var i = 1; i < raw.Length - 1; i++)
            {
                if (raw[i] == Sor || raw[i] == Eor || raw[i] == Esc)
                {
                    escaped.Add(Esc);
                    escaped.Add((byte)(raw[i] + 0x20));
                }
                else
                {
                    escaped.Add(raw[i]);
                }
            }

            escaped.Add(raw[raw.Length - 1]);
            return escaped.ToArray();
        }

        /// <summary>
        /// Reads the record type and fields of one escaped record (start to end byte).
        /// </summary>
        public static (ushort RecordType, Dictionary<byte, byte[]> Fields) Read(byte[] frame)
        {
            var raw = new List<byte>();
            for (var i = 0; i < frame.Length; i++)
            {
                if (frame[i] == Esc && i < frame.Length - 1)
                {
                    raw.Add((byte)(frame[++i] - 0x20));
                }
                else
                {
                    raw.Add(frame[i]);
                }
            }

            var recordType = (ushort)(raw[8] | (raw[9] << 8));
            var fourByteLengths = (raw[6] & 0x01) == 0x01;
            var fields = new Dictionary<byte, byte[]>();
            var position = 10;
            while (position < raw.Count - 1)
            {
                var type = raw[position++];
                int length;
                if (fourByteLengths)
                {
                    length = raw[position] | (raw[position + 1] << 8) | (raw[position + 2] << 16) | (raw[position + 3] << 24);
                    position += 4;
                }
                else
                {
                    length = raw[position++];
                }

                fields[type] = raw.GetRange(position, length).ToArray();
                position += length;
            }

            return (recordType, fields);
        }

        /// <summary>
        /// The P3 CRC-16 (polynomial 0x1021, start value 0xFFFF) over the record with its CRC bytes
        /// zero: each step feeds the top byte of the register through the polynomial and shifts the
        /// next data byte in at the bottom.
        /// </summary>
        public static ushort Crc16(byte[] data)
        {
            var crc = 0xffff;
            foreach (var b in data)
            {
                var top = ((crc >> 8) & 0xff) << 8;
                for (var bit = 0; bit < 8; bit++)
                {
                    top = (top << 1) ^ ((top & 0x8000) != 0 ? 0x1021 : 0);
                }

                crc = ((top & 0xffff) ^ (crc << 8) ^ b) & 0xffff;
            }

            return (ushort)crc;
        }
    }
}
