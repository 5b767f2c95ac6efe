// Stand-in, not part of the product: the USB-C key (USB product id 372) and the legacy USB key
// (369) behind stubs/hid/NativeMethods.cs. They answer the Packet protocol of
// 001_App/src/App/Server/Faults/UsbSmartKey.cs (and HidStation.cs, whose stand-in builds on this
// one) with the simulated key of stubs/hid/SimulatedKey.cs.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using App.Credentials;

namespace Stubs.Hid
{
    /// <summary>
    /// A key that is itself the USB device: its state holds the key's fields (SimulatedKey), the
    /// entry's "serial" being the key's serial and the product code the low byte of the product id
    /// unless given. A request is a Packet (24-byte header, payload and its CRC) over 64-byte
    /// reports; a SmartPacket (85) goes to the key, other types to Handle. The reply is 32, or 224
    /// (error text) or 225 (error code in Status) for a refused one, with the request's type in
    /// Timeout and its SmartSequence. Events (64) are sent one at a time and repeated every 500 ms
    /// until acked (33 with the event's Sequence). The legacy key answers nothing for its first
    /// second after it is plugged in.
    /// "noisy": n spoils the header CRC of every n-th reply. A request that repeats the one before
    /// it byte for byte (a resend, same sequence number) gets the reply it had again and is not
    /// carried out twice, unless the state file was read again in between.
    /// </summary>
    internal class SimulatedUsbKey : SimulatedDevice
    {
        private readonly object sync = new object();
        private readonly Stopwatch plugged = Stopwatch.StartNew();
        private readonly Queue<Packet> events = new Queue<Packet>();
        private readonly Stopwatch sinceSent = new Stopwatch();
        private byte[] request;
        private int filled;
        private ushort eventSeq;
        private int replies;
        private byte[] lastRequest;
        private byte[] lastReply;
        private DeviceEntry lastEntry;

        /// <summary>
        /// A refused request: code 0 gives the text error reply (224), another the coded one (225).
        /// </summary>
        protected class Refusal : Exception
        {
            public readonly int Code;

            public Refusal(int code, string message) : base(message)
            {
                Code = code;
            }
        }

        protected override void OnReport(byte[] report)
        {
            lock (sync)
            {
                if (Entry.ProductId == 369 && plugged.ElapsedMilliseconds < 1000)
                {
                    return;
                }
                if (request == null)
                {
                    Packet header = Packet.ParseHeader(report, 0);
                    if (header == null || header.PayloadLength > 1 << 20)
                    {
                        Console.Error.WriteLine("USB device " + Entry.ProductId + ": report without a valid header dropped");
                        return;
                    }
                    request = new byte[Packet.HeaderLength + (header.PayloadLength > 0 ? (int)header.PayloadLength + 2 : 0)];
                    filled = 0;
                }
                int n = Math.Min(report.Length, request.Length - filled);
                Array.Copy(report, 0, request, filled, n);
                filled += n;
                if (filled == request.Length)
                {
                    byte[] raw = request;
                    request = null;
                    Execute(raw);
                }
            }
        }

        private void Execute(byte[] raw)
        {
            if (lastReply != null && Entry == lastEntry && raw.SequenceEqual(lastRequest))
            {
                Reply(lastReply);
                return;
            }
            lastRequest = raw;
            lastReply = null;
            lastEntry = Entry;
            Packet req = Packet.ParseHeader(raw, 0);
            if (req.PayloadLength > 0 && ByteConverter.Crc16(raw, Packet.HeaderLength, -1) != 0)
            {
                Console.Error.WriteLine("USB device " + Entry.ProductId + ": request with a bad payload CRC dropped");
                return;
            }
            req.Payload = ByteConverter.Slice(raw, Packet.HeaderLength, req.PayloadLength > 0 ? raw.Length - 2 : raw.Length);
            if (req.Type == 33)
            {
                if (events.Count > 0 && events.Peek().Sequence == req.Sequence)
                {
                    events.Dequeue();
                    sinceSent.Reset();
                }
                return;
            }
            Packet reply;
            try
            {
                reply = req.Type == 85 || req.Type == 80 ? Relay(req) : Handle(req);
            }
            catch (Refusal refusal)
            {
                reply = new Packet(refusal.Code == 0 ? 224 : 225, refusal.Code);
                reply.Payload = Encoding.UTF8.GetBytes(refusal.Message);
            }
            reply.Timeout = req.Type;
            reply.SmartSequence = req.SmartSequence;
            lastReply = reply.ToBytes(false);
            Reply(lastReply);
        }

        private void Reply(byte[] reply)
        {
            byte[] bytes = (byte[])reply.Clone();
            int noisy = Entry.State.ContainsKey("noisy") ? Convert.ToInt32(Entry.State["noisy"]) : 0;
            if (noisy > 0 && ++replies % noisy == 0)
            {
                bytes[Packet.HeaderLength - 1] ^= 0xFF;
            }
            Send(bytes);
        }

        private Packet Relay(Packet req)
        {
            SimulatedKey key = Key();
            if (key == null)
            {
                throw new Refusal(1, "NO_KEY");
            }
            return SimulatedKeyLock.Answer(Entry, req, Raise) ?? key.Answer(req);
        }

        /// <summary>
        /// The key that SmartPackets go to, or null when there is none.
        /// </summary>
        protected virtual SimulatedKey Key()
        {
            Dictionary<string, object> fields = new Dictionary<string, object>(Entry.State);
            if (!fields.ContainsKey("serial"))
            {
                fields["serial"] = Entry.Serial;
            }
            if (!fields.ContainsKey("product"))
            {
                fields["product"] = Entry.ProductId & 0xFF;
            }
            return SimulatedKey.On(fields);
        }

        /// <summary>
        /// Answers a request other than a SmartPacket; the reply is 32 unless it throws a Refusal.
        /// </summary>
        protected virtual Packet Handle(Packet req)
        {
            throw new Refusal(0, "unknown request " + req.Type);
        }

        /// <summary>
        /// Queues an event (type 64) for the host; its Sequence is set here.
        /// </summary>
        protected void Raise(Packet e)
        {
            e.Type = 64;
            e.Sequence = ++eventSeq;
            events.Enqueue(e);
        }

        protected override void Tick()
        {
            lock (sync)
            {
                SimulatedKeyLock.Answer(Entry, null, Raise);
                Update();
                if (events.Count > 0 && (!sinceSent.IsRunning || sinceSent.ElapsedMilliseconds >= 500))
                {
                    Send(events.Peek().ToBytes(false));
                    sinceSent.Restart();
                }
            }
        }

        /// <summary>
        /// Takes in the state before events are sent.
        /// </summary>
        protected virtual void Update()
        {
        }
    }
}
