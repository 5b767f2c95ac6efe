using App.Credentials;
using System;
using System.Diagnostics;

namespace App.Server
{
    class IrEvent
    {
        /// <summary>
        /// The data length is one byte from the packet; anything over 46 is treated as corruption.
        /// </summary>
        private const int MaxDataLength = 46;
        public Status Kind;
        public byte[] Data;
        public Stopwatch ReceivedAt;
        public object Tag;
        internal IrEvent(byte[] packet, int offset)
        {
            int length = packet[offset + 1];
            if (length > MaxDataLength)
                throw new ProtocolException("corrupt enroller event");
            Data = new byte[length];
            Array.Copy(packet, offset + 2, Data, 0, length);
            Kind = (Status) packet[offset];
            // For SmallAlt events the first data byte chooses the final kind; with zero-length
            // data this read throws.
            if (Kind == Status.SmallAlt) {
                switch (Data[0])
                {
                    case 0x45: // E
                        Kind = Status.Large;
                        break;
                    case 0x46: // F
                        Kind = Status.Huge;
                        break;
                    case 0x76: // v
                        Kind = Status.LargeAlt;
                        break;
                    default:
                        Kind = Status.HugeAlt;
                        break;
                }
            }
        }
        internal IrEvent(Status kind)
        {
            Kind = kind;
        }

        /// <summary>
        /// Terminal events end an IR command; IrCommandFailed marks a failed one.
        /// </summary>
        internal bool IsTerminal() {
            return Kind == Status.MediumAlt || Kind == Status.Medium;
        }
    }
}
