/*
 * Builds and reads binary records for a timing decoder protocol. Outgoing requests derive from
 * P3Command, which lays out an 8-byte header, the record type, the field bytes and an end marker.
 * It then fills in a CRC-16 computed while the CRC bytes are still zero, and escapes marker bytes.
 * Incoming bytes go through P3Message.Parse, which reverses the escaping, checks length and CRC,
 * splits the body into type-length-value P3Field entries and picks a subclass by record type. Each
 * subclass reads its properties from the shared Fields dictionary, and missing or short fields
 * read as zero, false or empty, using the little-endian conversions in P3Extensions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;

namespace RaceManagement.Timing.Engine.Interface.MyLaps.Tranx3
{
    /// <summary>
    /// Immutable snapshot of GPS receiver status, built from a decoded status flag byte and a
    /// satellite count.
    /// </summary>
    public struct GpsState
    {
        readonly bool _connected;
        readonly bool _locked;
        readonly byte _numberOfSatellites;

        public GpsState(bool connected, bool locked, byte numberOfSatellites)
        {
            _connected = connected;
            _locked = locked;
            _numberOfSatellites = numberOfSatellites;
        }

        public bool Connected => _connected;
        /// <summary>
        /// Locked is only true while Connected is also true, so a lock bit sent alongside a
        /// disconnected flag reads as unlocked.
        /// </summary>
        public bool Locked => _connected && _locked;
        public byte NumberOfSatellites => _numberOfSatellites;
    }

    /// <summary>
    /// Base for outgoing request records; subclasses supply the record type and either a list of
    /// field ids or, by overriding GetFields, fully encoded fields.
    /// </summary>
    public abstract class P3Command
    {
        /// <summary>
        /// Marker and escape bytes shared by GetBytes and Escape; P3Message.Unescape uses the same
        /// escape byte as a literal.
        /// </summary>
        const byte SOR = 0x8e;
        const byte VER = 0x02;
        const byte EOR = 0x8f;
        const byte ESC = 0x8d;

        /// <summary>
        /// Field ids for the default GetFields; a subclass that overrides GetFields can pass an
        /// empty sequence here.
        /// </summary>
        readonly IEnumerable<byte> _fields;

        protected P3Command(P3RecordType recordType, IEnumerable<byte> fields)
        {
            _fields = fields;
            RecordType = recordType;
        }

        public P3RecordType RecordType { get; private set; }

        protected virtual IEnumerable<byte> GetFields()
        {
            // Each id becomes a field with a zero length byte, which asks for that field without
            // sending a value; ids { 0x03, 0x04 } emit 03 00 04 00.
            return _fields.SelectMany(x => new byte[] { x, 0 });
        }

        public byte[] GetBytes()
        {
            // Eight header bytes come before the two record type bytes, so the record type sits at
            // offsets 8-9 and fields start at offset 10, the same offsets P3Message.Parse reads.
            // Length and flags are left zero here.
            var command = new byte[] {
                    SOR,            // SOM
                    VER,            // Version
                    0,              // RecordLength LSB
                    0,              // RecordLength MSB
                    0,              // CRC LSB
                    0,              // CRC MSB
                    0,              // Flags LSB
                    0               // Flags MSB
                }
                .Concat(RecordType.ToBytes()) // RecordType
                .Concat(GetFields()) // Fields
                .Concat(new byte[] { EOR }) // EOM
                .ToArray();

            // The CRC covers the whole unescaped record, end marker included, while its own two
            // bytes are still zero; P3Message.ValidateCrc zeroes the same bytes before checking.
            ushort crc = CrcCalculator.CalcCrc16(command);

            // Stored low byte first, matching the little-endian reads in P3Message.
            command[4] = (byte)crc;
            command[5] = (byte)(crc >> 8);

            // Escaping comes after the CRC so the CRC covers the raw bytes; the receiver unescapes
            // before validating.
            command = Escape(command);

            return command;
        }

        /// <summary>
        /// Any marker or escape byte inside the record becomes the escape byte followed by the
        /// original value plus 32, so markers appear only at the ends. Example: a CRC byte 0x8f
        /// becomes 0x8d 0xaf, and P3Message.Unescape subtracts 32 to restore it.
        /// </summary>
        byte[] Escape(byte[] data)
        {
            var retv = new List<byte>();

            for (int i = 0; i < data.Length; ++i)
            {
                // The first byte is the start marker and is never escaped; the last position is
                // the closing marker and is also left alone.
                if (i > 0 && i < data.Length - 1 && (data[i] == SOR || data[i] == EOR || data[i] == ESC))
                {
                    retv.Add(ESC);
                    // The escaped values 0x8d-0x8f plus 32 give 0xad-0xaf, so the cast never
                    // wraps.
                    retv.Add((byte)(data[i] + 32));
                }
                else
                {
                    retv.Add(data[i]);
                }
            }

            return retv.ToArray();
        }
    }

    /// <summary>
    /// Error record sent by the decoder; field 1 is the error code word and field 2 is ASCII text.
    /// </summary>
    public class P3ErrorMessage : P3Message
    {
        public P3ErrorMessage(byte version, IEnumerable<P3Field> fields) :
            base(P3RecordType.Error, version, fields)
        {
            // A missing field gives code 0, which matches no Error member and prints as the
            // number.
            ErrorCode = (Error)GetWordFieldValue(1);
            Message = GetStringFieldValue(2);
        }

        public Error ErrorCode { get; private set; }
        public string Message { get; private set; }

        public override string ToString()
        {
            return string.Format("{0}: [Code:{1}, Message:{2}]", RecordType, ErrorCode, Message);
        }

        public enum Error : ushort
        {
            CrcError = 0x0001,        // Incorrect CRC
            SorMissing = 0x0002,       // SOR missing
            HeaderCorrupt = 0x0003,       // Header corrupt
            TorUnknown = 0x0004,       // TOR unknown
            ParametersMissing = 0x0005,       // Required Parameters missing
            LengthOfRecordToLong = 0x0006        // Length of record to long
        }
    }

    /// <summary>
    /// Little-endian conversions between integers and byte arrays, used to encode command fields
    /// and to decode received field data.
    /// </summary>
    public static class P3Extensions
    {
        public static byte[] ToBytes(this P3RecordType val)
        {
            return ToBytes((ushort)val);
        }

        /// <summary>
        /// Low byte first: 0x1234 becomes { 0x34, 0x12 }.
        /// </summary>
        public static byte[] ToBytes(this ushort val)
        {
            return new byte[]
            {
                (byte)(val),
                (byte)(val>>8),
            };
        }

        public static byte[] ToBytes(this uint val)
        {
            return new byte[]
            {
                (byte)(val),
                (byte)(val>>8),
                (byte)(val>>16),
                (byte)(val>>24),
            };
        }

        public static byte[] ToBytes(this ulong val)
        {
            return new byte[]
            {
                (byte)(val),
                (byte)(val>>8),
                (byte)(val>>16),
                (byte)(val>>24),
                (byte)(val>>32),
                (byte)(val>>40),
                (byte)(val>>48),
                (byte)(val>>56),
            };
        }

        /// <summary>
        /// Reads the first two bytes little-endian. Arrays shorter than two bytes give 0, and bytes
        /// past the second are ignored. Example: { 0x34, 0x12 } gives 0x1234.
        /// </summary>
        public static ushort UShortValue(this byte[] data)
        {
            return
                    (ushort)
                    (
                    (data.Length >= 2 ? (data[1] << 8) + data[0] : 0)
                    )
                    ;
        }

        /// <summary>
        /// Same as UShortValue but reinterpreted as signed: { 0xFF, 0xFF } gives 65535, which the
        /// cast turns into -1.
        /// </summary>
        public static short ShortValue(this byte[] data)
        {
            return
                    (short)
                    (
                    (data.Length >= 2 ? (data[1] << 8) + data[0] : 0)
                    )
                    ;
        }


        /// <summary>
        /// Needs at least four bytes, otherwise returns 0; { 0x01, 0x00, 0x00, 0x00 } gives 1.
        /// </summary>
        public static uint UIntValue(this byte[] data)
        {
            return
                    data.Length >= 4 ? ((uint)data[3] << 24) + ((uint)data[2] << 16) + ((uint)data[1] << 8) + (uint)data[0] : 0;
        }

        /// <summary>
        /// Needs at least eight bytes, otherwise returns 0, so a shorter field never yields a
        /// partial value.
        /// </summary>
        public static ulong ULongValue(this byte[] data)
        {
            return
                    data.Length >= 8 ? ((ulong)data[7] << 56) + ((ulong)data[6] << 48) + ((ulong)data[5] << 40) + ((ulong)data[4] << 32) + ((ulong)data[3] << 24) + ((ulong)data[2] << 16) + ((ulong)data[1] << 8) + (ulong)data[0] : 0;
        }

        public static byte ByteValue(this byte[] data)
        {
            return
                    data.Length >= 1 ? data[0] : (byte)0;
        }

        /// <summary>
        /// Only an exact 0x01 counts as true; empty data or any other value is false.
        /// </summary>
        public static bool BoolValue(this byte[] data)
        {
            return
                    data.Length >= 1 && data[0] == 0x01;
        }
    }

    /// <summary>
    /// One decoded type-length-value entry. Data holds FieldLength bytes copied out of the record,
    /// and the value methods interpret it through P3Extensions.
    /// </summary>
    public struct P3Field
    {
        readonly byte _typeOfField;
        readonly uint _fieldLength;
        readonly byte[] _data;

        public P3Field(byte typeOfField, uint fieldLength, byte[] data)
        {
            _typeOfField = typeOfField;
            _fieldLength = fieldLength;
            _data = data;
        }

        public byte TypeOfField
        {
            get { return _typeOfField; }
        }

        public uint FieldLength
        {
            get { return _fieldLength; }
        }

        public byte[] Data
        {
            get { return _data; }
        }

        public ushort UShortValue()
        {
            return Data.UShortValue();
        }

        public short ShortValue()
        {
            return Data.ShortValue();
        }

        public uint UIntValue()
        {
            return Data.UIntValue();
        }

        public ulong ULongValue()
        {
            return Data.ULongValue();
        }

        public byte ByteValue()
        {
            return Data.ByteValue();
        }

        public bool BoolValue()
        {
            return Data.BoolValue();
        }
    }

    /// <summary>
    /// Reads field 1 as a word, field 3 as a dword and field 7 as a flag; absent fields leave 0 or
    /// false.
    /// </summary>
    public class P3GeneralSettingsMessage : P3Message
    {
        public P3GeneralSettingsMessage(byte version, IEnumerable<P3Field> fields) :
            base(P3RecordType.GeneralSettings, version, fields)
        {
            StatusInterval = GetWordFieldValue(0x01);
            RtcTime = GetDwordFieldValue(0x03);
            FirstContact = GetBoolValue(0x07);
        }

        public ushort StatusInterval { get; private set; }
        public uint RtcTime { get; private set; }
        public bool FirstContact { get; private set; }

        public override string ToString()
        {
            return string.Format("{0}: [StsInterval:{1}, RTC:{2}, 1stContact:{3}]",
                RecordType,
                StatusInterval,
                RtcTime,
                FirstContact);
        }
    }

    /// <summary>
    /// Base for decoded records and the entry point for parsing them.
    /// </summary>
    public abstract class P3Message
    {
        /// <summary>
        /// Expects one complete escaped record, from start marker to end marker. Throws when the
        /// unescaped record is shorter than 11 bytes or the CRC fails. Returns null for a record
        /// type with no matching subclass, so callers must check for null.
        /// </summary>
        public static P3Message Parse(byte[] data)
        {
            data = Unescape(data);

            // 11 bytes is the 10-byte header plus the end marker, which is a record with no
            // fields.
            if (data.Length < 0x0b)
                throw new Exception(string.Format("Record too short, length {0}", data.Length));

            var crcValidation = ValidateCrc(data);

            if (!crcValidation.Item1)
                throw new Exception(string.Format("Invalid CRC, expected {0}, actual {1}", crcValidation.Item2, crcValidation.Item3));

            var version = data[1];

            // Bit 0 of the flags word at offsets 6-7 switches field lengths from one byte to four
            // bytes.
            var fourByteFieldLength = (GetUShortValue(data, 6) & 0x01) == 0x01;

            var type = (P3RecordType)GetUShortValue(data, 8);

            // Field parsing throws when a length runs past the data, so a malformed body never
            // reaches a subclass.
            var fields = GetFields(data, fourByteFieldLength);

            switch (type)
            {
                case P3RecordType.Status:
                    return new P3StatusMessage(version, fields);

                case P3RecordType.Passing:
                    return new P3PassingMessage(version, fields);

                case P3RecordType.Version:
                    return new P3VersionMessage(version, fields);

                case P3RecordType.GetTime:
                    return new P3TimeMessage(version, fields);

                case P3RecordType.Session:
                    return new P3SessionMessage(version, fields);

                case P3RecordType.NetSettings:
                    return new P3NetworkSettingsMessage(version, fields);

                case P3RecordType.Resend:
                    return new P3ResendMessage(version, fields);

                case P3RecordType.Error:
                    return new P3ErrorMessage(version, fields);

                case P3RecordType.GeneralSettings:
                    return new P3GeneralSettingsMessage(version, fields);

                default:
                    return null;
            }
        }

        protected P3Message(P3RecordType recordType, byte version, IEnumerable<P3Field> fields)
        {
            RecordType = recordType;
            Version = version;
            // ToDictionary throws ArgumentException if the record repeats a field type, so a
            // record with duplicate fields fails to parse.
            Fields = fields.ToDictionary(x => x.TypeOfField, x => x);

            P3Field requestId;

            // Field 0x85 is the id P3ResendCommand writes its request id under. It is read as
            // eight bytes, so a shorter field gives 0, and -1 marks a record without the field.
            RequestId = Fields.TryGetValue(0x85, out requestId) ? (long)requestId.ULongValue() : -1;
        }
            
        
        public Dictionary<byte, P3Field> Fields { get; private set; }

        public P3RecordType RecordType { get; private set; }

        public byte Version { get; private set; }

        public long RequestId { get; private set; }

        /// <summary>
        /// Walks the body between the header and the end marker as a type byte, a length, then the
        /// data. The length is one byte, or four little-endian bytes when the flag is set. Example:
        /// a 14-byte record with one-byte lengths has a 3-byte body, and 07 01 01 yields field 7
        /// with one data byte 01. An empty body returns an empty list.
        /// </summary>
        static List<P3Field> GetFields(byte[] data, bool fourByteFieldLength)
        {
            // Drops the trailing end marker; the length check in Parse keeps length - 0x0a at zero
            // or more.
            var length = data.Length - 0x01;
            var fieldData = new byte[length - 0x0a];

            Array.Copy(data, 0x0a, fieldData, 0x00, length - 0x0a);

            var fields = new List<P3Field>();

            uint position = 0;

            while (position < fieldData.Length)
            {
                var typeOfField = fieldData[position++];
                uint fieldLength;
                if (fourByteFieldLength)
                {
                    // Checked before reading, so a truncated length raises a descriptive exception
                    // instead of an index error.
                    if (fieldData.Length - position < 4)
                        throw new Exception(string.Format("Field {0} length truncated", typeOfField));

                    fieldLength = GetUIntValue(fieldData, position);
                    position += 4;
                }
                else
                {
                    if (position >= fieldData.Length)
                        throw new Exception(string.Format("Field {0} length truncated", typeOfField));

                    fieldLength = fieldData[position++];
                }

                // Guards both the copy below and the position arithmetic. A zero length is allowed
                // and yields an empty Data array.
                if (fieldLength > fieldData.Length - position)
                    throw new Exception(string.Format("Field {0} length {1} exceeds remaining record data {2}", typeOfField, fieldLength, fieldData.Length - position));

                var fieldBytes = new byte[fieldLength];

                Array.Copy(fieldData, position, fieldBytes, 0x00, fieldLength);

                position += fieldLength;

                fields.Add(new P3Field(typeOfField, fieldLength, fieldBytes));
            }

            return fields;
        }

        /// <summary>
        /// Returns whether the CRC matches, plus the expected and received values for the error
        /// text. It works on a copy, so the parsed record keeps its CRC bytes.
        /// </summary>
        static Tuple<bool, ushort, ushort> ValidateCrc(byte[] data)
        {
            var crc = GetUShortValue(data, 4);

            // Fix the data so we can validate on the fly
            var crcData = new byte[data.Length];
            Array.Copy(data, crcData, data.Length);
            crcData[0x04] = 0;
            crcData[0x05] = 0;

            return CrcCalculator.ValidateCrc(crcData, crc);
        }

        /// <summary>
        /// Little-endian read at a fixed offset. Unlike the P3Extensions readers it does no bounds
        /// check, so callers must keep start + 1 in range, which the length check in Parse does for
        /// offsets 4, 6 and 8.
        /// </summary>
        static ushort GetUShortValue(byte[] data, uint start)
        {
            return (ushort)(((data[start+1]) << 8) + data[start]);
        }

        static uint GetUIntValue(byte[] data, uint start)
        {
            return ((uint)data[start + 3] << 24) + ((uint)data[start + 2] << 16) + ((uint)data[start + 1] << 8) + (uint)data[start];
        }

        /// <summary>
        /// Reverses P3Command.Escape: each 0x8d is dropped and the byte after it loses 32. A 0x8d
        /// in the very last position has nothing after it and is kept as it is.
        /// </summary>
        static byte[] Unescape(byte[] data)
        {
            var retv = new List<byte>();

            for (int i = 0; i < data.Length; ++i)
            {
                if (data[i] == 0x8d && i < data.Length - 1)
                {
                    i++;
                    retv.Add((byte)(data[i] - 32));
                    continue;
                }

                retv.Add(data[i]);
            }

            return retv.ToArray();
        }

        public byte[] GetBytes()
        {
            return null;
        }

        /// <summary>
        /// These helpers return 0, false or an empty string when the field is absent, so subclass
        /// properties cannot tell a missing field from a zero value.
        /// </summary>
        protected ushort GetWordFieldValue(byte fieldType)
        {
            P3Field field;
            if (!Fields.TryGetValue(fieldType, out field)) return 0;
            return field.UShortValue();
        }

        protected short GetShortFieldValue(byte fieldType)
        {
            P3Field field;
            if (!Fields.TryGetValue(fieldType, out field)) return 0;
            return field.ShortValue();
        }

        protected uint GetDwordFieldValue(byte fieldType)
        {
            P3Field field;
            if (!Fields.TryGetValue(fieldType, out field)) return 0;
            return field.UIntValue();
        }

        protected ulong GetQwordFieldValue(byte fieldType)
        {
            P3Field field;
            if (!Fields.TryGetValue(fieldType, out field)) return 0;
            return field.ULongValue();
        }

        protected byte GetByteFieldValue(byte fieldType)
        {
            P3Field field;
            if (!Fields.TryGetValue(fieldType, out field)) return 0;
            return field.ByteValue();
        }

        protected bool GetBoolValue(byte fieldType)
        {
            P3Field field;
            return Fields.TryGetValue(fieldType, out field) && field.BoolValue();
        }

        protected string GetStringFieldValue(byte fieldType)
        {
            P3Field field;
            if (!Fields.TryGetValue(fieldType, out field)) return string.Empty;
            // Encoding.ASCII turns bytes above 0x7F into '?', and any trailing zero bytes stay in
            // the string as '\0' characters.
            return Encoding.ASCII.GetString(field.Data);
        }

        public override string ToString()
        {
            return string.Format("{0} [{1}]", RecordType, string.Join(",", Fields.Select(x => string.Format("{0}:{1}", x.Key, x.Value))));
        }
    }

    /// <summary>
    /// Requests field ids 1 to 11, the same ids P3NetworkSettingsMessage reads.
    /// </summary>
    public class P3NetworkSettingsCommand : P3Command
    {
        public P3NetworkSettingsCommand() : base(P3RecordType.NetSettings, new byte[] { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0a, 0x0b }) { }
    }

    public class P3NetworkSettingsMessage : P3Message
    {
        public P3NetworkSettingsMessage(byte version, IEnumerable<P3Field> fields) :
            base(P3RecordType.NetSettings, version, fields)
        {
            InterfaceNumber = GetByteFieldValue(0x01);
            StaticIpAddress = ToIpAddress(GetDwordFieldValue(0x02));
            StaticSubnetMask = ToIpAddress(GetDwordFieldValue(0x03));
            StaticGateway = ToIpAddress(GetDwordFieldValue(0x04));
            StaticDnsServer = ToIpAddress(GetDwordFieldValue(0x05));
            Automatic = GetBoolValue(0x06);
            Obtained = (NetAddressObtained)GetByteFieldValue(0x07);
            ActiveIpAddress = ToIpAddress(GetDwordFieldValue(0x08));
            ActiveSubnetMask = ToIpAddress(GetDwordFieldValue(0x09));
            ActiveGateway = ToIpAddress(GetDwordFieldValue(0x0a));
            ActiveDnsServer = ToIpAddress(GetDwordFieldValue(0x0b));
        }

        public byte InterfaceNumber { get; private set; }
        public IPAddress StaticIpAddress { get; private set; }
        public IPAddress StaticSubnetMask { get; private set; }
        public IPAddress StaticGateway { get; private set; }
        public IPAddress StaticDnsServer { get; private set; }
        public bool Automatic { get; private set; }
        public NetAddressObtained Obtained { get; private set; }
        public IPAddress ActiveIpAddress { get; private set; }
        public IPAddress ActiveSubnetMask { get; private set; }
        public IPAddress ActiveGateway { get; private set; }
        public IPAddress ActiveDnsServer { get; private set; }

        IPAddress ToIpAddress(uint val)
        {
            var bytes = new byte[] { 0, 0, 0, (byte)(val) };
            bytes[2] = (byte)(val >> 8);
            bytes[1] = (byte)(val >> 16);
            bytes[0] = (byte)(val >> 24);
            return new IPAddress(bytes);
        }

        public override string ToString()
        {
            return string.Format("{0}: [If:{1}, type:{2}, auto:{3}, static:[{4}, {5}, {6}, {7}], active:[{8}, {9}, {10}, {11}]]",
                RecordType,
                InterfaceNumber,
                Obtained,
                Automatic,
                StaticIpAddress, StaticSubnetMask, StaticGateway, StaticDnsServer,
                ActiveIpAddress, ActiveSubnetMask, ActiveGateway, ActiveDnsServer);
        }
    }

    /// <summary>
    /// Unlike most subclasses, its properties read the Fields dictionary on every access instead of
    /// caching values in the constructor.
    /// </summary>
    public class P3PassingMessage : P3Message
    {
        public P3PassingMessage(byte version, IEnumerable<P3Field> fields) :
            base(P3RecordType.Passing, version, fields)
        {
        }

        public uint PassingNumber { get { return GetDwordFieldValue(1); } }
        public uint Transponder { get { return GetDwordFieldValue(3); } }
        public uint RtcId { get { return GetDwordFieldValue(19); } }
        public ulong RtcTime { get { return GetQwordFieldValue(4); } }
        public ulong UtcTime { get { return GetQwordFieldValue(16); } }
        public ushort Strength { get { return GetWordFieldValue(5); } }
        public ushort Hits { get { return GetWordFieldValue(6); } }
        /// <summary>
        /// Field 8 is a flag word: bit 0x01 is low battery, 0x02 is resend and 0x08 is GPS locked.
        /// </summary>
        public bool LowBattery { get { return (GetWordFieldValue(8) & 0x01) == 0x01; } }
        public bool IsResend { get { return (GetWordFieldValue(8) & 0x02) == 0x02; } }
        public bool GpsLocked { get { return (GetWordFieldValue(8) & 0x08) == 0x08; } }

        public override string ToString()
        {
            return string.Format("{0}: [Tx:{1}, Time:({2} {3}), Hits:{4}, Sig:{5}, Pno:{6}, bat:{7}, gps:{8}, resend:{9}]",
                RecordType,
                Transponder,
                RtcTime,
                UtcTime,
                Hits,
                Strength,
                PassingNumber,
                LowBattery,
                GpsLocked,
                IsResend);
        }
    }

    /// <summary>
    /// Each argument that has a value adds a fully encoded field: id, length byte, then the value
    /// little-endian. Null arguments are left out.
    /// </summary>
    public class P3ResendCommand : P3Command
    {
        readonly uint? _from;
        readonly uint? _to;
        readonly ulong? _requestId;

        /// <summary>
        /// The empty field list passed to the base is unused, because GetFields is overridden.
        /// </summary>
        public P3ResendCommand(uint? from, uint? to, ulong? requestId) : base(P3RecordType.Resend, new byte[] { })
        {
            _from = from;
            _to = to;
            _requestId = requestId;
        }

        protected override IEnumerable<byte> GetFields()
        {
            var fields = new List<byte>();

            if (_from.HasValue) fields.AddRange(new byte[] { 0x01, 0x04 }.Concat(_from.Value.ToBytes()));
            if (_to.HasValue) fields.AddRange(new byte[] { 0x02, 0x04 }.Concat(_to.Value.ToBytes()));
            // Id 0x85 is the same id P3Message reads into RequestId, written here as eight bytes.
            if (_requestId.HasValue) fields.AddRange(new byte[] { 0x85, 0x08 }.Concat(_requestId.Value.ToBytes()));

            return fields;
        }
    }

    public class P3ResendMessage : P3Message
    {
        public P3ResendMessage(byte version, IEnumerable<P3Field> fields) :
            base(P3RecordType.Resend, version, fields)
        {
            From = GetDwordFieldValue(1);
            To = GetDwordFieldValue(2);
        }

        public uint From { get; private set; }
        public uint To { get; private set; }

        public override string ToString()
        {
            return string.Format("{0}: [From:{1}, To:{2}",
                RecordType,
                From,
                To);
        }
    }

    /// <summary>
    /// Asks for fields 3 and 4, which P3SessionMessage reads as the first and last passing numbers.
    /// </summary>
    public class P3SessionCommand : P3Command
    {
        public P3SessionCommand() : base(P3RecordType.Session, new byte[] { 0x03, 0x04 }) { }
    }

    public class P3SessionMessage : P3Message
    {
        public P3SessionMessage(byte version, IEnumerable<P3Field> fields) :
            base(P3RecordType.Session, version, fields)
        {
            FirstPassing = GetDwordFieldValue(3);
            LastPassing = GetDwordFieldValue(4);
        }

        public uint FirstPassing { get; private set; }
        public uint LastPassing { get; private set; }

        public override string ToString()
        {
            return string.Format("{0}: [1st passing:{1}, Last passing:{2}]",
                RecordType,
                FirstPassing,
                LastPassing);
        }
    }

    /// <summary>
    /// Like P3PassingMessage, computes each property from Fields on every access.
    /// </summary>
    public class P3StatusMessage : P3Message
    {
        public P3StatusMessage(byte version, IEnumerable<P3Field> fields) :
            base(P3RecordType.Status, version, fields)
        {
        }

        public ushort Noise { get { return GetWordFieldValue(1); } }

        public GpsState GpsState
        {
            get
            {
                var gps = GetByteFieldValue(6);

                // In field 6, bit 0 means connected and bit 1 means locked; the satellite count
                // comes from field 10.
                return new GpsState((gps & 0x01) == 0x01, (gps & 0x02) == 0x02, GetByteFieldValue(10));
            }
        }

        public short Temp { get { return GetShortFieldValue(7); } }
        /// <summary>
        /// Field 12 holds tenths of a volt: a byte of 123 gives 12.3.
        /// </summary>
        public float Voltage { get { return GetByteFieldValue(12) / 10.0f; } }

        public override string ToString()
        {
            return string.Format("{0}: [Noise:{1}, Temp:{2}, volt:{3}, gps:{4}, locked:{5}, sats:{6}]",
                RecordType,
                Noise,
                Temp,
                Voltage,
                GpsState.Connected,
                GpsState.Locked,
                GpsState.NumberOfSatellites);
        }
    }

    /// <summary>
    /// Requests fields 1, 4 and 5, which P3TimeMessage reads as RTC time, GPS flags and UTC time.
    /// </summary>
    public class P3TimeCommand : P3Command
    {
        public P3TimeCommand() : base(P3RecordType.GetTime, new byte[] { 0x01, 0x04, 0x05 }) { }
    }

    public class P3TimeMessage : P3Message
    {
        public P3TimeMessage(byte version, IEnumerable<P3Field> fields) :
            base(P3RecordType.GetTime, version, fields)
        {
            RtcTime = GetQwordFieldValue(0x01);
            // The GPS flags are read as a word, and only bits 0 and 1 are used.
            var gps = GetWordFieldValue(0x04);
            GpsStatus = (gps & 0x01) == 0x01;
            GpsLocked = (gps & 0x02) == 0x02;
            UtcTime = GetQwordFieldValue(0x05);
        }

        public ulong RtcTime { get; private set; }
        public bool GpsStatus { get; private set; }
        public bool GpsLocked { get; private set; }
        public ulong UtcTime { get; private set; }

        public override string ToString()
        {
            return string.Format("{0}: [Rtc: {1}, GPS: {2}, GPS locked: {3}, UTC: {4}]",
                RecordType,
                RtcTime,
                GpsStatus,
                GpsLocked,
                UtcTime);
        }
    }

    /// <summary>
    /// Requests fields 1-4, 10 and 12; P3VersionMessage also reads field 8, which this request does
    /// not list.
    /// </summary>
    public class P3VersionCommand : P3Command
    {
        public P3VersionCommand() : base(P3RecordType.Version, new byte[] { 0x01, 0x02, 0x03, 0x04, 0x0a, 0x0c }) { }
    }

    public class P3VersionMessage : P3Message
    {
        public P3VersionMessage(byte version, IEnumerable<P3Field> fields) :
            base(P3RecordType.Version, version, fields)
        {
            DecoderType = (DecoderType)(GetByteFieldValue(0x01));
            Description = GetStringFieldValue(0x02);
            FirmwareVersion = GetStringFieldValue(0x03);
            var sec = GetDwordFieldValue(4);
            // Field 4 counts seconds from 1970-01-01. The result has DateTimeKind.Unspecified, and
            // a missing field gives 1970-01-01 itself.
            FirmwareReleaseDate = new DateTime(1970, 1, 1).AddSeconds(sec);
            RegistrationCode = GetQwordFieldValue(0x08);
            BuildNumber = GetWordFieldValue(0x0a);
            var capabilities = GetDwordFieldValue(0x0c);
            // Only bit 0 of the capability dword is interpreted.
            GpsSupported = (capabilities & 0x01) == 0x01;
        }

        public DecoderType DecoderType { get; private set; }
        public string Description { get; private set; }
        public string FirmwareVersion { get; private set; }
        public DateTime FirmwareReleaseDate { get; private set; }
        public ulong RegistrationCode { get; private set; }
        public ushort BuildNumber { get; private set; }
        public bool GpsSupported { get; private set; }

        public override string ToString()
        {
            return string.Format("{0}: [Type: {1}, Description: {2}, Firmware ver: {3}, Firmware date: {4}, Build: {5}, GpsSupported: {6}",
                RecordType,
                DecoderType,
                Description,
                FirmwareVersion,
                FirmwareReleaseDate,
                BuildNumber,
                GpsSupported);
        }
    }
}
