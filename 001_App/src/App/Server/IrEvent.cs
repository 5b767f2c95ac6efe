/*
 * Parses an event report body into a kind and up to 46 data bytes, remapping one kind by its first
 * data byte. IsTerminal identifies the events that end an IR command.
 */
using App.Credentials;
using System;
using System.Diagnostics;

namespace App.Server
{
    class IrEvent
    {
        private const int MaxDataLength = 46;
        public IrEventKind Kind;
        public byte[] Data;
        public Stopwatch ReceivedAt;
        public object Tag;
        internal IrEvent(byte[] packet, int offset)
        {
            // Body layout: a kind byte, a length byte, then that many data bytes; lengths over 46
            // are rejected.
            int length = packet[offset + 1];
            if (length > MaxDataLength)
                throw new ProtocolException("corrupt enroller event");
            Data = new byte[length];
            Array.Copy(packet, offset + 2, Data, 0, length);
            Kind = (IrEventKind) packet[offset];
            // SmallAlt is refined by its first data byte, so 0x45 becomes FrontScanButton;
            // unlisted values become HugeAlt.
            if (Kind == IrEventKind.SmallAlt) {
                switch (Data[0])
                {
                    case 0x45: // E
                        Kind = IrEventKind.FrontScanButton;
                        break;
                    case 0x46: // F
                        Kind = IrEventKind.RearScanButton;
                        break;
                    case 0x76: // v
                        Kind = IrEventKind.IrDevice;
                        break;
                    default:
                        Kind = IrEventKind.HugeAlt;
                        break;
                }
            }
        }
        /// <summary>
        /// Builds an event from its kind alone and leaves Data null.
        /// </summary>
        internal IrEvent(IrEventKind kind)
        {
            Kind = kind;
        }

        /// <summary>
        /// Terminal events end an IR command; IrCommandFailed marks a failed one.
        /// </summary>
        internal bool IsTerminal() {
            return Kind == IrEventKind.IrCommandDone || Kind == IrEventKind.IrCommandFailed;
        }
    }
}
