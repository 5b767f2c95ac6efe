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

        public ushort mp;
        public ushort a;
        public ushort ms;
        public ushort b;
        public uint mr;
        public uint B;
        public uint mq;
        public ushort C;
        public byte[] mt;

        public Packet(int type, int status)
        {
            mp = (ushort)type;
            a = (ushort)status;
        }

        /// <summary>
        /// The header at offset, or null when fewer than 24 bytes follow it or its CRC is wrong.
        /// The payload is left for the caller to read.
        /// </summary>
        public static Packet A(byte[] raw, int offset)
        {
            if (raw.Length - offset < HeaderLength
             || ByteConverter.a(raw, offset, HeaderLength - 2) != ByteConverter.C(raw, offset + HeaderLength - 2))
            {
                return null;
            }
            Packet packet = new Packet(ByteConverter.C(raw, offset), ByteConverter.C(raw, offset + 2));
            packet.ms = ByteConverter.C(raw, offset + 4);
            packet.b = ByteConverter.C(raw, offset + 6);
            packet.mr = ByteConverter.A(raw, offset + 8);
            packet.B = ByteConverter.A(raw, offset + 12);
            packet.mq = ByteConverter.A(raw, offset + 16);
            packet.C = ByteConverter.C(raw, offset + 20);
            return packet;
        }

        /// <summary>
        /// Header, payload and payload CRC; PayloadLength is set from Payload (null means no
        /// payload). A long frame is zero-padded to whole 64-byte reports.
        /// </summary>
        public byte[] A(bool longFrame)
        {
            mq = (uint)(mt == null ? 0 : mt.Length);
            int length = HeaderLength + (mq > 0 ? (int)mq + 2 : 0);
            if (longFrame)
            {
                length = (length + 63) / 64 * 64;
            }
            byte[] frame = new byte[length];
            ByteConverter.A(mp, frame, 0);
            ByteConverter.A(a, frame, 2);
            ByteConverter.A(ms, frame, 4);
            ByteConverter.A(b, frame, 6);
            ByteConverter.A(mr, frame, 8);
            ByteConverter.A(B, frame, 12);
            ByteConverter.A(mq, frame, 16);
            ByteConverter.A(C, frame, 20);
            ByteConverter.A(ByteConverter.a(frame, 0, HeaderLength - 2), frame, HeaderLength - 2);
            if (mq > 0)
            {
                mt.CopyTo(frame, HeaderLength);
                ByteConverter.A(ByteConverter.a(mt, 0, -1), frame, HeaderLength + mt.Length);
            }
            return frame;
        }
    }
}
