// Stand-in, not part of the product: the simulated enroller (USB product id 380) behind
// stubs/hid/NativeMethods.cs. It answers the numbered "Packet" protocol that
// 001_App/src/App/Server/Faults/EnrollerDevice.cs speaks.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using App.Credentials;

namespace Stubs.Hid
{
    /// <summary>
    /// The enroller: a card reader with lights and buzzer, a front and a rear scan button, and an IR
    /// window that relays commands to what is in front of it. What is on it comes from its entry's
    /// state (fields in devices.json). A card put on the reader, a button press and an IR key shown
    /// are each reported once, as an event, while the host keeps the card poll window open
    /// (command 13). The DesFire commands act on the card on the reader; what they change is kept
    /// until the card's entry is edited. Upgraded firmware is kept for the rest of the process
    /// unless the entry's version is edited.
    /// </summary>
    internal class SimulatedEnroller : SimulatedDevice
    {
        private const int ProductCode = 380 & 0xFF;
        private const int MaxApps = 28;
        private const int MaxImage = 1 << 22;
        private const int MaxShortIrReply = 42;

        private static readonly byte[] EventMarker = { 0x86, 0x8c, 0x10, 0x57, 0xde, 0x38, 0x4e, 0x45, 0x5b, 0x02, 0x6e, 0x26, 0x80, 0x00, 0x3c, 0x9b };

        /// <summary>
        /// Upgraded firmware by device path: the entry's version when it was written, the new one.
        /// </summary>
        private static readonly Dictionary<string, string[]> Upgrades = new Dictionary<string, string[]>();

        /// <summary>
        /// What can be in front of the IR window, by the state field that puts it there. The IR key
        /// ("irKey"), the fob and the battery lock are added here with their simulations.
        /// </summary>
        private static readonly Dictionary<string, Func<IrDevice>> IrDeviceTypes = new Dictionary<string, Func<IrDevice>>
        {
            { "fob", () => new SimulatedFob() },
            { "batteryLock", () => new SimulatedBatteryLock() },
            { "irKey", () => new SimulatedIrKey() },
        };

        private readonly object sync = new object();
        private readonly Dictionary<string, IrDevice> irDevices = new Dictionary<string, IrDevice>();
        private readonly Dictionary<string, string> seen = new Dictionary<string, string>();
        private Queue<byte[]> pending = new Queue<byte[]>();
        private readonly List<string> memlog = new List<string>();
        private byte[] request;
        private int requestFilled;
        private DateTime windowEnd = DateTime.MinValue;
        private Card card;
        private byte[] image;
        private int imageFilled;
        private byte[] irReply;
        private ushort irReplySeq;
        private ushort irEventSeq;

        private class Card
        {
            public byte[] Uid;
            public int Free;
            public Dictionary<uint, CardApp> Apps = new Dictionary<uint, CardApp>();
        }

        private class CardApp
        {
            public byte[] Key;
            public bool Incomplete;
        }

        /// <summary>
        /// A refused request: code 0 gives the text error reply (224), another code the DesFire
        /// error reply (225) with that code.
        /// </summary>
        private class Refusal : Exception
        {
            public readonly int Code;

            public Refusal(int code, string message = "") : base(message)
            {
                Code = code;
            }
        }

        protected override void OnReport(byte[] report)
        {
            lock (sync)
            {
                if (request == null)
                {
                    Packet header = Packet.ParseHeader(report, 0);
                    if (header == null || header.PayloadLength > MaxImage)
                    {
                        Console.Error.WriteLine("enroller: report without a valid header dropped");
                        return;
                    }
                    request = new byte[Packet.HeaderLength + (header.PayloadLength > 0 ? (int)header.PayloadLength + 2 : 0)];
                    requestFilled = 0;
                }
                int n = Math.Min(report.Length, request.Length - requestFilled);
                Array.Copy(report, 0, request, requestFilled, n);
                requestFilled += n;
                if (requestFilled == request.Length)
                {
                    byte[] raw = request;
                    request = null;
                    Handle(raw);
                }
            }
        }

        protected override void Tick()
        {
            lock (sync)
            {
                Update();
                while (pending.Count > 0 && DateTime.UtcNow < windowEnd)
                {
                    Send(pending.Dequeue());
                }
            }
        }

        /// <summary>
        /// Takes in the state: a new card on the reader (its own model, its tap reported), a new
        /// button press, a new IR key.
        /// </summary>
        private void Update()
        {
            Dictionary<string, object> state = Entry.State;
            if (Changed(state, "card"))
            {
                // A tap not reported yet goes with the card it was for.
                pending = new Queue<byte[]>(pending.Where(e => e[16] != 2));
                card = seen["card"] == null ? null : ReadCard(state["card"]);
                if (card != null)
                {
                    pending.Enqueue(Event(2, card.Uid));
                }
            }
            if (Changed(state, "front") && seen["front"] != null)
            {
                pending.Enqueue(Event(3, new byte[] { (byte)'E' }));
            }
            if (Changed(state, "rear") && seen["rear"] != null)
            {
                pending.Enqueue(Event(3, new byte[] { (byte)'F' }));
            }
            if (Changed(state, "irKey") && seen["irKey"] != null)
            {
                pending.Enqueue(Event(3, new byte[] { (byte)'v' }));
            }
        }

        /// <summary>
        /// Whether the field's value differs from the last one seen; absent, null, false and 0 all
        /// count as not there (kept in seen as null).
        /// </summary>
        private bool Changed(Dictionary<string, object> state, string field)
        {
            object value;
            state.TryGetValue(field, out value);
            string text = value == null || false.Equals(value) || 0.Equals(value) ? null : new JavaScriptSerializer().Serialize(value);
            string last;
            seen.TryGetValue(field, out last);
            seen[field] = text;
            return text != last;
        }

        private Card ReadCard(object value)
        {
            Dictionary<string, object> fields = value as Dictionary<string, object> ?? new Dictionary<string, object> { { "uid", value } };
            if (Text(fields, "uid") == null)
            {
                return null;
            }
            Card read = new Card { Uid = Hex(Text(fields, "uid")) };
            object app = Value(fields, "app");
            if (app != null)
            {
                read.Apps[app is string ? uint.Parse((string)app, NumberStyles.HexNumber) : Convert.ToUInt32(app)] = new CardApp
                {
                    Key = Text(fields, "key") == null ? new byte[16] : Hex(Text(fields, "key")),
                    Incomplete = true.Equals(Value(fields, "incomplete")),
                };
            }
            read.Free = true.Equals(Value(fields, "memoryFull")) ? 0 : MaxApps - read.Apps.Count;
            return read;
        }

        private void Handle(byte[] raw)
        {
            Packet req = Packet.ParseHeader(raw, 0);
            if (req.PayloadLength > 0 && ByteConverter.Crc16(raw, Packet.HeaderLength, -1) != 0)
            {
                Console.Error.WriteLine("enroller: request " + req.Type + " with a bad payload CRC dropped");
                return;
            }
            req.Payload = ByteConverter.Slice(raw, Packet.HeaderLength, req.PayloadLength > 0 ? raw.Length - 2 : raw.Length);
            Update();
            Packet reply = new Packet(32, 0);
            byte[] follow = null;
            try
            {
                follow = Answer(req, reply);
            }
            catch (Refusal refusal)
            {
                reply = new Packet(refusal.Code == 0 ? 224 : 225, refusal.Code);
                reply.Payload = Encoding.UTF8.GetBytes(refusal.Message);
            }
            reply.Sequence = req.Sequence;
            reply.Timeout = req.Type;
            Send(reply.ToBytes(false));
            if (follow != null)
            {
                Send(follow);
            }
        }

        /// <summary>
        /// Fills in the reply; returns the event that follows it (the IR outcome), or null.
        /// </summary>
        private byte[] Answer(Packet req, Packet reply)
        {
            switch (req.Type)
            {
                case 1: // echo
                    reply.Payload = req.Payload;
                    return null;
                case 3: // serial: the DeviceId
                    reply.Payload = DeviceIdBytes();
                    return null;
                case 5: // IR command, its outcome follows as an event
                    return RelayIr(req);
                case 6: // the IR reply too long for its event
                    if (irReply == null || req.Status != irEventSeq)
                    {
                        throw new Refusal(0, "no IR reply for " + req.Status);
                    }
                    reply.Status = irReplySeq;
                    reply.Payload = irReply;
                    return null;
                case 7: // firmware chunk
                    WriteChunk((int)req.Param1, req.Param2, req.Payload);
                    return null;
                case 8: // firmware finish
                    FinishUpgrade();
                    return null;
                case 10: // light and sound script of 4-byte steps
                    if (req.Payload.Length == 0 || req.Payload.Length % 4 != 0)
                    {
                        throw new Refusal(0, "bad script length " + req.Payload.Length);
                    }
                    return null;
                case 11: // memlog
                    string log = Text(Entry.State, "memlog") ?? string.Join("\n", new[] { "enroller " + Serial().ToString("X8") + " firmware " + Version() }.Concat(memlog));
                    byte[] text = Encoding.UTF8.GetBytes(log);
                    reply.Payload = text.Length > 4000 ? ByteConverter.Slice(text, text.Length - 4000, text.Length) : text;
                    return null;
                case 12:
                    Desfire(req, reply);
                    return null;
                case 13: // card poll window
                    windowEnd = DateTime.UtcNow.AddMilliseconds(req.Param1);
                    return null;
                default:
                    throw new Refusal(0, "unknown command " + req.Type);
            }
        }

        /// <summary>
        /// [0] product code, [1] major, [2] minor, [3] no feature bits, [4..7] serial.
        /// </summary>
        private byte[] DeviceIdBytes()
        {
            string[] version = Version().Split('.');
            uint serial = Serial();
            return new byte[] { ProductCode, byte.Parse(version[0]), byte.Parse(version[1]), 0, (byte)(serial >> 24), (byte)(serial >> 16), (byte)(serial >> 8), (byte)serial };
        }

        private uint Serial()
        {
            uint serial;
            uint.TryParse(Entry.Serial, NumberStyles.HexNumber, null, out serial);
            return serial;
        }

        private string Version()
        {
            string version = Text(Entry.State, "version") ?? "3.10";
            lock (Upgrades)
            {
                string[] upgrade;
                return Upgrades.TryGetValue(Entry.Path, out upgrade) && upgrade[0] == version ? upgrade[1] : version;
            }
        }

        /// <summary>
        /// Chunks come in order from offset 0; one sent again after a lost reply is written again.
        /// </summary>
        private void WriteChunk(int offset, uint total, byte[] data)
        {
            if (offset == 0 && total <= MaxImage)
            {
                image = new byte[total];
                imageFilled = 0;
            }
            if (image == null || total != image.Length || offset > imageFilled || offset + data.Length > total)
            {
                throw new Refusal(0, "firmware chunk at " + offset + " out of order");
            }
            Array.Copy(data, 0, image, offset, data.Length);
            imageFilled = offset + data.Length;
        }

        /// <summary>
        /// The image must be whole and start with "ENROLLER-FIRMWARE major.minor\n" (as the server
        /// stand-in makes it); the device then runs that version.
        /// </summary>
        private void FinishUpgrade()
        {
            Match head = image == null ? Match.Empty : Regex.Match(Encoding.ASCII.GetString(image, 0, Math.Min(64, image.Length)), @"^ENROLLER-FIRMWARE (\d+)\.(\d+)\n");
            if (image == null || imageFilled != image.Length || !head.Success)
            {
                throw new Refusal(0, "no complete enroller firmware image");
            }
            string version = int.Parse(head.Groups[1].Value) + "." + head.Groups[2].Value;
            memlog.Add("firmware " + Version() + " -> " + version + ", " + image.Length + " bytes");
            lock (Upgrades)
            {
                Upgrades[Entry.Path] = new string[] { Text(Entry.State, "version") ?? "3.10", version };
            }
            image = null;
        }

        /// <summary>
        /// Param1 = cmd | sub &lt;&lt; 8 | addr &lt;&lt; 16, payload the IR data. Ping (0xFE) is answered
        /// when anything is in front; every other command goes to what is there. The outcome event
        /// starts with the request's sequence: failure (kind 4) [seq][1 SyncFail][0] when nothing
        /// answers; success (kind 5) [seq][reply seq = addr][reply], or just [seq] when the reply is
        /// longer than an event holds and is fetched with command 6.
        /// </summary>
        private byte[] RelayIr(Packet req)
        {
            int cmd = (int)(req.Param1 & 0xFF);
            int sub = (int)(req.Param1 >> 8 & 0xFF);
            int addr = (int)(req.Param1 >> 16);
            List<IrDevice> inFront = IrDevicesInFront();
            byte[] answer = null;
            if (cmd == 0xFE)
            {
                answer = inFront.Count > 0 ? new byte[0] : null;
            }
            foreach (IrDevice device in inFront)
            {
                if (answer == null)
                {
                    answer = device.OnIr(cmd, sub, addr, req.Payload);
                }
            }
            byte[] data;
            if (answer == null)
            {
                data = new byte[4];
                ByteConverter.WriteUInt16(req.Sequence, data, 0);
                data[2] = 1;
                return Event(4, data);
            }
            if (answer.Length > MaxShortIrReply)
            {
                irReply = answer;
                irReplySeq = (ushort)addr;
                irEventSeq = req.Sequence;
                data = new byte[2];
                ByteConverter.WriteUInt16(req.Sequence, data, 0);
                return Event(5, data);
            }
            data = new byte[4 + answer.Length];
            ByteConverter.WriteUInt16(req.Sequence, data, 0);
            ByteConverter.WriteUInt16((ushort)addr, data, 2);
            answer.CopyTo(data, 4);
            return Event(5, data);
        }

        private List<IrDevice> IrDevicesInFront()
        {
            List<IrDevice> found = new List<IrDevice>();
            foreach (KeyValuePair<string, Func<IrDevice>> type in IrDeviceTypes)
            {
                object value = Value(Entry.State, type.Key);
                IrDevice device;
                if (value == null || false.Equals(value))
                {
                    irDevices.Remove(type.Key);
                    continue;
                }
                if (!irDevices.TryGetValue(type.Key, out device))
                {
                    irDevices[type.Key] = device = type.Value();
                }
                device.State = value;
                found.Add(device);
            }
            return found;
        }

        /// <summary>
        /// Param1 the app id; the payload starts with uid12 ([length][UID], the UID in either byte
        /// order). Status=3 CreateApp [uid12][key16][n][file settings n], Status=6 Authenticate
        /// [uid12][keyNo][0 0 0][key16] (confirmed with Param2 = 20331), Status=4 DeleteApp [uid12].
        /// </summary>
        private void Desfire(Packet req, Packet reply)
        {
            byte[] p = req.Payload;
            if (req.Param1 == 0 || req.Param1 >= 0xFFFFFF || p.Length < 12)
            {
                throw new Refusal(158);
            }
            if (card == null)
            {
                throw new Refusal(271);
            }
            byte[] uid = ByteConverter.Slice(p, 1, 1 + Math.Min((int)p[0], 11));
            if (!uid.SequenceEqual(card.Uid) && !ByteConverter.Reversed(uid).SequenceEqual(card.Uid))
            {
                throw new Refusal(272);
            }
            CardApp app;
            card.Apps.TryGetValue(req.Param1, out app);
            switch (req.Status)
            {
                case 3:
                    if (p.Length < 29 || p.Length < 29 + p[28])
                    {
                        throw new Refusal(126);
                    }
                    byte[] key = ByteConverter.Slice(p, 12, 28);
                    if (app != null && !app.Incomplete)
                    {
                        throw new Refusal(275);
                    }
                    if (app != null && !app.Key.SequenceEqual(key))
                    {
                        throw new Refusal(277);
                    }
                    if (app == null && card.Free == 0)
                    {
                        throw new Refusal(14);
                    }
                    if (app == null)
                    {
                        card.Free--;
                    }
                    card.Apps[req.Param1] = new CardApp { Key = key };
                    return;
                case 6:
                    if (p.Length < 32)
                    {
                        throw new Refusal(126);
                    }
                    if (app == null)
                    {
                        throw new Refusal(160);
                    }
                    if (!app.Key.SequenceEqual(ByteConverter.Slice(p, 16, 32)))
                    {
                        throw new Refusal(274);
                    }
                    reply.Param2 = 20331;
                    return;
                case 4:
                    if (app == null)
                    {
                        throw new Refusal(160);
                    }
                    card.Apps.Remove(req.Param1);
                    card.Free++;
                    return;
                default:
                    throw new Refusal(28);
            }
        }

        /// <summary>
        /// The 16-byte marker, kind, data length and data.
        /// </summary>
        private static byte[] Event(int kind, byte[] data)
        {
            byte[] report = new byte[ReportLength];
            EventMarker.CopyTo(report, 0);
            report[16] = (byte)kind;
            report[17] = (byte)data.Length;
            data.CopyTo(report, 18);
            return report;
        }

        private static object Value(Dictionary<string, object> fields, string name)
        {
            object value;
            fields.TryGetValue(name, out value);
            return value;
        }

        private static string Text(Dictionary<string, object> fields, string name)
        {
            object value = Value(fields, name);
            return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static byte[] Hex(string text)
        {
            return ByteConverter.FromHex(Regex.Replace(text, "[^0-9A-Fa-f]", ""));
        }
    }

    /// <summary>
    /// Something in front of the enroller's IR window (an IR key, a fob, a battery lock), there while
    /// its field is in the enroller's state. Its simulation answers the IR commands the enroller
    /// relays (EnrollerDevice: SmartPackets 0x10/0xD5, lock serial 0x31/2,
    /// SendCommand/SendCommandShort).
    /// </summary>
    internal abstract class IrDevice
    {
        /// <summary>
        /// Its field's value in the state, current at every command.
        /// </summary>
        public object State;

        /// <summary>
        /// The reply to one IR command (cmd, sub, addr and data as EnrollerDevice sends them; a
        /// SmartPacket's data is [type u16]...), or null when it does not answer. The reply goes
        /// back with sequence addr.
        /// </summary>
        public abstract byte[] OnIr(int cmd, int sub, int addr, byte[] data);
    }
}
