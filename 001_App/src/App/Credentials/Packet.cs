using System;

namespace App.Credentials
{
    /// <summary>
    /// One request or reply of the numbered packet protocol: a 24-byte header, then PayloadLength
    /// payload bytes and their CRC when PayloadLength is above 0. Header, little-endian: 0 Type, 2
    /// Status (or sub-command), 4 Sequence (SmartPacket type for type 85), 6 SmartSequence, 8
    /// Param1 and 12 Param2, 16 PayloadLength, 20 Timeout (LastCmd in replies), 22 CRC of bytes 0
    /// to 21.
    /// </summary>
    public class Packet
    {
        public const int HeaderLength = 24;

        public ushort Type;
        public ushort Status;
        public ushort Sequence;
        public ushort SmartSequence;
        public uint Param1;
        public uint Param2;
        public uint PayloadLength;
        public ushort Timeout;
        public byte[] Payload;

        public Packet(int type, int status)
        {
            Type = (ushort)type;
            Status = (ushort)status;
        }

        /// <summary>
        /// The header at offset, or null when fewer than 24 bytes follow it or its CRC is wrong.
        /// The payload is left for the caller to read.
        /// </summary>
        public static Packet ParseHeader(byte[] raw, int offset)
        {
            if (raw.Length - offset < HeaderLength
             || ByteConverter.Crc16(raw, offset, HeaderLength - 2) != ByteConverter.ToUInt16(raw, offset + HeaderLength - 2))
            {
                return null;
            }
            Packet packet = new Packet(ByteConverter.ToUInt16(raw, offset), ByteConverter.ToUInt16(raw, offset + 2));
            packet.Sequence = ByteConverter.ToUInt16(raw, offset + 4);
            packet.SmartSequence = ByteConverter.ToUInt16(raw, offset + 6);
            packet.Param1 = ByteConverter.ToUInt32(raw, offset + 8);
            packet.Param2 = ByteConverter.ToUInt32(raw, offset + 12);
            packet.PayloadLength = ByteConverter.ToUInt32(raw, offset + 16);
            packet.Timeout = ByteConverter.ToUInt16(raw, offset + 20);
            return packet;
        }

        /// <summary>
        /// Header, payload and payload CRC; PayloadLength is set from Payload (null means no
        /// payload). A long frame is zero-padded to whole 64-byte reports.
        /// </summary>
        public byte[] ToBytes(bool longFrame)
        {
            PayloadLength = (uint)(Payload == null ? 0 : Payload.Length);
            int length = HeaderLength + (PayloadLength > 0 ? (int)PayloadLength + 2 : 0);
            if (longFrame)
            {
                length = (length + 63) / 64 * 64;
            }
            byte[] frame = new byte[length];
            ByteConverter.WriteUInt16(Type, frame, 0);
            ByteConverter.WriteUInt16(Status, frame, 2);
            ByteConverter.WriteUInt16(Sequence, frame, 4);
            ByteConverter.WriteUInt16(SmartSequence, frame, 6);
            ByteConverter.WriteUInt32(Param1, frame, 8);
            ByteConverter.WriteUInt32(Param2, frame, 12);
            ByteConverter.WriteUInt32(PayloadLength, frame, 16);
            ByteConverter.WriteUInt16(Timeout, frame, 20);
            ByteConverter.WriteUInt16(ByteConverter.Crc16(frame, 0, HeaderLength - 2), frame, HeaderLength - 2);
            if (PayloadLength > 0)
            {
                Payload.CopyTo(frame, HeaderLength);
                ByteConverter.WriteUInt16(ByteConverter.Crc16(Payload, 0, -1), frame, HeaderLength + Payload.Length);
            }
            return frame;
        }
    }
}
