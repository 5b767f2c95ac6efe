/*
 * Data shapes and constants for the enroller protocol: request objects for card application
 * creation, authentication and IR commands, a small header writer, event flag bits, and numeric
 * request and reply types with size limits. The enroller device fills these objects and checks
 * replies against the codes. ResponseCodes.KeyLength and AppIdLength drive its parameter checks,
 * and MaxSmartPacketSize caps SmartPacket payloads.
 */
using App.Credentials;
using System;
using System.IO;

namespace App.Server
{
    class CreateAppRequest   // tag object creation params
    {
        public uint AppId;    // 3 bytes max
        public byte[] AppKey;  // 16 bytes
        public byte[] AppIdBytes;    // 12 bytes
        public byte[] FileSettings;
    }
    class AuthenticateRequest // tag access params
    {
        public UInt32 AppId;    // 3 bytes max
        public byte[] AuthKey;  // 16 bytes
        public byte[] AppIdBytes;    // 12 bytes
        public byte KeyNo;       // 1 byte (group key num)
    }
    class PacketBuilder
    {
        private MemoryStream stream = new MemoryStream();
        public byte[] ToArray()
        {
            return ByteConverter.ToBytes(stream);
        }
        /// <summary>
        /// Writes four bytes: flags, command, then value as little-endian 16 bits. For example,
        /// command 3 with value 0x1234 gives 00 03 34 12. Bits above 15 of value, and above 7 of
        /// command or flags, are dropped.
        /// </summary>
        public void WriteHeader(int command, int value, int flags = 0)
        {
            stream.WriteByte((byte)flags);
            stream.WriteByte((byte)command);
            stream.WriteByte((byte)(value & 0xFF));
            stream.WriteByte((byte)(value >> 8));
        }
    }
    /// <summary>
    /// Single-bit values from 1 to 128, one for each bit of a byte.
    /// </summary>
    class EventFlags
    {
        public const int FlagOne = 01;
        public const int FlagTwo = 02;
        public const int FlagFour = 04;
        public const int FlagEight = 08;
        public const int FlagSixteen = 16;
        public const int FlagThirtyTwo = 32;
        public const int FlagSixtyFour = 64;
        public const int FlagOneTwentyEight = 128;
    }
    class IrCommandRequest {
        public byte Command;
        public byte Subcommand;
        public ushort Address;
        public byte[] Data;
        public int MinResponseLength;
        public int TimeoutMs;
        /// <summary>
        /// Filled in after the command runs, with the response sequence the device reported.
        /// </summary>
        public UInt16 ResponseSeq;
    }
    class ResponseCodes {
        public const ushort Echo = 0x0001;
        public const ushort Status = 0x0002;
        public const ushort ReadSerial = 0x0003;
        public const ushort Reserved4 = 0x0004;
        public const ushort IrCommand = 0x0005;
        public const ushort WriteChunk = 0x0006;
        public const ushort Finish = 0x0007;
        public const ushort SendBuffer = 0x0008;
        public const ushort GetVersion = 0x0009;
        public const ushort CreateApp = 0x000A;
        public const ushort Authenticate = 0x000B;
        public const ushort DeleteApp = 0x000C;
        public const ushort SetTimeout = 0x000D;
        public const ushort Ok = 0x0020;
        public const ushort Error = 0x00E0;
        public const ushort ErrorWithSeq = 0x00E1;
        /// <summary>
        /// 2560 bytes; SmartPacket payloads larger than this are refused before sending.
        /// </summary>
        public const int MaxSmartPacketSize = 0x0A00;
        public const int MaxChunkSize = 0x0800;
        public const int KeyLength = 16;
        public const int AppIdLength = 12;
    }
    /// <summary>
    /// ReadPacket sets exactly one of the two fields: Event for marker-prefixed reports, Payload
    /// otherwise.
    /// </summary>
    class IrReply
    {
        public IrEvent Event;
        public byte[] Payload;
    }
}
