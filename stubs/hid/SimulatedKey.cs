// Stand-in, not part of the product: a simulated smart key, for the simulated devices a key sits
// on. It answers the SmartPackets of 001_App/src/NordeVel/KeyApi/KeyClient.cs (the table of types
// and payloads is there).
//
// Use from a device stand-in:
//   SimulatedKey key = SimulatedKey.On(value);  // value: the key's JSON object in the device's
//                                               // state; null when the value is absent, null or
//                                               // false, i.e. no key is there
//   DeviceId id = key.Id;                       // its 8-byte id
//   Packet reply = key.Answer(request);         // request: Packet Type 85, Sequence the SmartPacket
//                                               // type, SmartSequence the sequence, Payload [type
//                                               // u16]...; reply: Type 32, Sequence the reply type,
//                                               // SmartSequence the sequence, Payload [reply
//                                               // type]... (a raw firmware write, Type 80, gets
//                                               // Type 32, or 225 refused; null for another Type:
//                                               // no answer)
// In front of the enroller's IR window the key is SimulatedIrKey (its "irKey" field holds it).
// One serial is one key for the whole process: what it keeps (its configuration, the events it
// sent) lasts when it is taken off and put back, or shown to another device.
//
// Key fields, only "serial" is required: "serial" 8 hex digits; "product" product code (default
// 112); "firmware" major.minor (default "12.3"); "features" the id's feature bits (default 0);
// "battery" mV (default 3700); "lithium" true/false; "script" the version of the server stand-in's
// key script on it (default 7; 0 or false: none); "thirdPartyScript" true: a script of another
// maker; "account" the account its script holds until it is configured (default 0); "events"
// audit events recorded and not sent yet (default 3; each new value adds that many);
// "segments": false, key firmware is taken only in raw writes; "radio" its radio's major.minor
// (default 0.0, unknown); "commPassword" the comm password it enforces: locked, it relays no
// requests and takes no radio firmware (the server stand-in's "commPassword" unlocks it);
// "wifiBundle" the version of the server stand-in's Wi-Fi bundle on it (default none). What the
// key changes on itself (firmware, radio, script, bundle, erased passwords) it keeps until that
// field is edited; it logs what it does in its syslog.
using System;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using App.Credentials;
using NordeVel.KeyApi;

namespace Stubs.Hid
{
    internal class SimulatedKey
    {
        private static readonly Dictionary<uint, SimulatedKey> Keys = new Dictionary<uint, SimulatedKey>();

        public DeviceId Id;
        private Dictionary<string, object> fields;
        private int events;
        private int? eventsSeen;
        private string config;
        private readonly Queue<Request> requests = new Queue<Request>();
        private Request current;
        private int responseStatus;
        private int responseLength;
        private bool tellDisabled;
        private MemoryStream responseBody;
        // field -> [the field's text in the state then, the key's own value]
        private readonly Dictionary<string, object[]> own = new Dictionary<string, object[]>();
        private readonly List<string> syslog = new List<string>();
        private MemoryStream firmware;
        private MemoryStream radio;
        private MemoryStream scriptWrite;
        private int scriptSlot;
        private MemoryStream bundle;
        private byte[] challenge;
        private bool unlocked;
        // bundled radio image: 0 the radio runs, 1 stopped, 2 in its update mode
        private int radioUpdate;

        /// <summary>
        /// The scripts in slots 1 and 2 and the one that runs (0: none).
        /// </summary>
        private class Scripts
        {
            public int Active;
            public byte[][] Slot = new byte[3][];
        }

        /// <summary>
        /// A request the key wants relayed: head (request line and headers) and body.
        /// </summary>
        private class Request
        {
            public string Head;
            public byte[] Body = new byte[0];
            public int Events;
            public bool Config;
        }

        private class Refusal : Exception
        {
            public readonly ushort Code;

            public Refusal(ushort code, string message) : base(message)
            {
                Code = code;
            }
        }

        public static SimulatedKey On(object value)
        {
            Dictionary<string, object> fields = value as Dictionary<string, object>;
            if (fields == null)
            {
                return null;
            }
            uint serial = uint.Parse(Convert.ToString(fields["serial"]), NumberStyles.HexNumber);
            lock (Keys)
            {
                SimulatedKey key;
                bool found = Keys.TryGetValue(serial, out key);
                if (!found)
                {
                    Keys[serial] = key = new SimulatedKey();
                }
                key.Update(serial, fields);
                if (!found)
                {
                    key.Log("boot, firmware " + key.Id.GetVersionString());
                }
                return key;
            }
        }

        private void Update(uint serial, Dictionary<string, object> fields)
        {
            this.fields = fields;
            string[] version = ((string)Own("firmware", v => Text("firmware", "12.3"))).Split('.');
            Id = new DeviceId(new byte[] { (byte)Number("product", 112), byte.Parse(version[0]), byte.Parse(version[1]), (byte)Number("features", 0),
                (byte)(serial >> 24), (byte)(serial >> 16), (byte)(serial >> 8), (byte)serial }, 0);
            int recorded = Number("events", 3);
            if (eventsSeen != recorded)
            {
                events += recorded;
                eventsSeen = recorded;
            }
        }

        public Packet Answer(Packet request)
        {
            if (request.Type == 80)
            {
                lock (this)
                {
                    try
                    {
                        WriteFirmware(request.Param1, request.Param2, request.Payload);
                        return new Packet(32, 0);
                    }
                    catch (Refusal refusal)
                    {
                        return new Packet(225, refusal.Code) { Payload = Encoding.UTF8.GetBytes(refusal.Message) };
                    }
                }
            }
            if (request.Type != 85)
            {
                return null;
            }
            Packet reply = new Packet(32, 0);
            reply.SmartSequence = request.SmartSequence;
            ushort type = ByteConverter.ToUInt16(request.Payload, 0);
            byte[] args = ByteConverter.Slice(request.Payload, 2, request.Payload.Length);
            ushort replyType = KeyClient.Done;
            byte[] data;
            lock (this)
            {
                try
                {
                    data = Handle(type, args, ref replyType);
                }
                catch (Refusal refusal)
                {
                    replyType = KeyClient.Refused;
                    data = new byte[2];
                    ByteConverter.WriteUInt16(refusal.Code, data, 0);
                    data = ByteConverter.Concat(data, Encoding.UTF8.GetBytes(refusal.Message));
                }
            }
            reply.Sequence = replyType;
            reply.Payload = new byte[2 + data.Length];
            ByteConverter.WriteUInt16(replyType, reply.Payload, 0);
            data.CopyTo(reply.Payload, 2);
            return reply;
        }

        private byte[] Handle(ushort type, byte[] args, ref ushort replyType)
        {
            Scripts scripts = KeyScripts();
            int script = scripts.Active == 0 ? 0 : ScriptVersion(scripts.Slot[scripts.Active]);
            string password = (string)Own("commPassword", v => v as string);
            byte[] radioVersion = Radio();
            switch (type)
            {
                case 0xFF20: // basic info
                    replyType = KeyClient.BasicInfoReply;
                    byte[] info = new byte[13];
                    Id.GetBytes().CopyTo(info, 0);
                    int mv = Number("battery", 3700);
                    ByteConverter.WriteUInt16((ushort)mv, info, 8);
                    radioVersion.CopyTo(info, 10);
                    info[12] = (byte)((true.Equals(Value("lithium")) ? 1 : 0) | (password != null ? 16 : 0) | (unlocked ? 32 : 0) | (mv < 3400 ? 64 : 0));
                    return info;
                case 0xFF21: // end of inspection: locked again
                    unlocked = false;
                    return new byte[0];
                case 0xFF22: // end session
                case 0xFF39: // storage clean-up
                    return new byte[0];
                case 0xFF23: // script info: slot, has pass, version, CRC
                    byte[] state = new byte[10];
                    if (script > 0)
                    {
                        state[0] = (byte)scripts.Active;
                        state[1] = 1;
                        ByteConverter.WriteUInt32((uint)script, state, 2);
                        ByteConverter.WriteUInt32(ByteConverter.Crc32(scripts.Slot[scripts.Active], 0), state, 6);
                    }
                    return state;
                case 0xFF24: // register: 1 for the vendor's own script
                    return U32(script > 0 && !true.Equals(Value("thirdPartyScript")) ? 1 : 0);
                case 0xFF25: // restart script
                    NeedScript(script);
                    return new byte[0];
                case 0xFF26: // the account the script holds
                    NeedScript(script);
                    return U32(config != null ? Convert.ToInt32(Json(config)["account"]) : Number("account", 0));
                case 0xFF27: // zone config
                    return new byte[0];
                case 0xFF28: // a new exchange: the events, then the configuration
                    NeedUnlocked(password);
                    requests.Clear();
                    requests.Enqueue(EventUpload());
                    requests.Enqueue(new Request { Head = "GET /endpoint/key/config HTTP/1.1\r\nx-key-serial: " + Id.ToSerialString('K') + "\r\n\r\n", Config = true });
                    return Next();
                case 0xFF29: // request body from offset
                    int offset = (int)ByteConverter.ToUInt32(args, 0);
                    Request request = Current();
                    offset = Math.Min(offset, request.Body.Length);
                    return ByteConverter.Slice(request.Body, offset, Math.Min(request.Body.Length, offset + 2048));
                case 0xFF2A: // response head
                    Current();
                    string head = Encoding.ASCII.GetString(args);
                    Match status = Regex.Match(head, @"^HTTP/1\.1 (\d+)");
                    Match length = Regex.Match(head, @"\r\ncontent-length: (\d+)\r\n");
                    if (!status.Success || !length.Success)
                    {
                        throw new Refusal(3, "bad response head");
                    }
                    responseStatus = int.Parse(status.Groups[1].Value);
                    responseLength = int.Parse(length.Groups[1].Value);
                    tellDisabled = head.Contains("\r\ntelldisabled:");
                    responseBody = new MemoryStream();
                    return new byte[0];
                case 0xFF2B: // response body block; none ends it
                    if (responseBody == null || ByteConverter.ToUInt32(args, 0) != responseBody.Length)
                    {
                        throw new Refusal(3, "response block out of order");
                    }
                    if (args.Length > 4)
                    {
                        responseBody.Write(args, 4, args.Length - 4);
                        return new byte[0];
                    }
                    if (responseBody.Length != responseLength)
                    {
                        throw new Refusal(3, "response body has " + responseBody.Length + " of " + responseLength + " bytes");
                    }
                    Received(responseBody.ToArray());
                    return Next();
                case 0xFF2C: // the relay failed: the exchange ends
                    requests.Clear();
                    current = null;
                    return new byte[0];
                case 0xFF30: // key firmware part
                    if (false.Equals(Value("segments")))
                    {
                        replyType = KeyClient.UnknownType;
                        return new byte[0];
                    }
                    return U32(WriteFirmware(ByteConverter.ToUInt32(args, 0), ByteConverter.ToUInt32(args, 4), ByteConverter.Slice(args, 8, args.Length)));
                case 0xFF31: // unlock challenge: the serial, then random bytes
                    challenge = new byte[16];
                    new RNGCryptoServiceProvider().GetBytes(challenge);
                    Id.GetSerialBytes().CopyTo(challenge, 0);
                    return challenge;
                case 0xFF32: // unlock answer: SHA-256 of the challenge and the password, first 16 bytes
                    byte[] expected = challenge == null || password == null ? null
                        : ByteConverter.Slice(ByteConverter.Digest(ByteConverter.Concat(challenge, Encoding.UTF8.GetBytes(password))), 0, 16);
                    challenge = null;
                    if (expected == null || !expected.SequenceEqual(args))
                    {
                        Log("unlock refused");
                        throw new Refusal(119, "wrong unlock answer");
                    }
                    unlocked = true;
                    Log("unlocked");
                    return new byte[0];
                case 0xFF33: // erase the passwords
                    Keep("commPassword", null);
                    unlocked = false;
                    Log("comm passwords erased");
                    return new byte[0];
                case 0xFF34: // syslog from offset
                    byte[] log = Encoding.UTF8.GetBytes(string.Join("\n", syslog));
                    int from = Math.Min(log.Length, (int)ByteConverter.ToUInt32(args, 0));
                    return ByteConverter.Slice(log, from, Math.Min(log.Length, from + 2048));
                case 0xFF35: // radio firmware part, applied once whole
                    NeedUnlocked(password);
                    Append(ref radio, ByteConverter.ToUInt32(args, 0), ByteConverter.Slice(args, 8, args.Length));
                    if (radio.Length == ByteConverter.ToUInt32(args, 4))
                    {
                        byte[] image = radio.ToArray();
                        radio = null;
                        if (image.Length > 129 && image[32] == (byte)(Number("product", 112) * 10))
                        {
                            Keep("radio", new[] { image[128], image[129] });
                            Log("radio firmware " + image[128] + "." + image[129] + " started");
                        }
                        else
                        {
                            Log("radio firmware image rejected");
                        }
                    }
                    return U32((int)ByteConverter.ToUInt32(args, 0) + args.Length - 8);
                case 0xFF36: // prepare a script slot
                    int slot = args[0];
                    if ((slot != 1 && slot != 2) || slot == scripts.Active)
                    {
                        throw new Refusal(4, "script slot " + slot + " cannot be written");
                    }
                    if (args[1] != 0)
                    {
                        scripts.Slot[slot] = null;
                    }
                    Keep("script", scripts);
                    scriptSlot = slot;
                    scriptWrite = new MemoryStream();
                    return new byte[0];
                case 0xFF37: // script part
                    if (scriptSlot == 0)
                    {
                        throw new Refusal(4, "no script slot prepared");
                    }
                    Append(ref scriptWrite, ByteConverter.ToUInt32(args, 0), ByteConverter.Slice(args, 4, args.Length));
                    return U32((int)scriptWrite.Length);
                case 0xFF38: // end of the script write
                    if (scriptSlot != 0)
                    {
                        scripts.Slot[scriptSlot] = scriptWrite.ToArray();
                        Log("script written to slot " + scriptSlot);
                        scriptSlot = 0;
                    }
                    return new byte[0];
                case 0xFF3A: // run the script in a slot
                    if (args[0] > 2 || ScriptVersion(scripts.Slot[args[0]]) == 0)
                    {
                        throw new Refusal(4, "no key script in slot " + args[0]);
                    }
                    scripts.Active = args[0];
                    Keep("script", scripts);
                    Log("script v" + ScriptVersion(scripts.Slot[args[0]]) + " runs from slot " + args[0]);
                    return new byte[0];
                case 0xFF3B: // Wi-Fi bundle header CRC
                    byte[] have = (byte[])Own("wifiBundle", v => v == null ? null : Bundle(Convert.ToInt32(v)));
                    return have == null ? new byte[0] : U32((int)ByteConverter.Crc32(ByteConverter.Slice(have, 0, 32), 0));
                case 0xFF3C: // erase the Wi-Fi bundle
                    Keep("wifiBundle", null);
                    bundle = new MemoryStream();
                    return new byte[0];
                case 0xFF3D: // Wi-Fi bundle part
                    Append(ref bundle, ByteConverter.ToUInt32(args, 0), ByteConverter.Slice(args, 4, args.Length));
                    return U32((int)bundle.Length);
                case 0xFF3E: // end of the bundle write
                    byte[] written = bundle == null ? new byte[0] : bundle.ToArray();
                    bundle = null;
                    if (written.Length < 32 || Encoding.ASCII.GetString(written, 0, 11) != "WIFI-BUNDLE")
                    {
                        throw new Refusal(3, "not a Wi-Fi bundle");
                    }
                    Keep("wifiBundle", written);
                    Log("Wi-Fi bundle loaded");
                    return new byte[0];
                case 0xFF3F: // stop the radio
                    NeedUnlocked(password);
                    radioUpdate = 1;
                    return new byte[0];
                case 0xFF40: // the radio's update mode
                case 0xFF41: // check it
                    if (radioUpdate == 0)
                    {
                        throw new Refusal(5, "the radio is running");
                    }
                    radioUpdate = 2;
                    return new byte[0];
                case 0xFF42: // radio image part
                    if (radioUpdate != 2)
                    {
                        throw new Refusal(5, "the radio is not in its update mode");
                    }
                    Append(ref radio, ByteConverter.ToUInt32(args, 0), ByteConverter.Slice(args, 8, args.Length));
                    return U32((int)radio.Length);
                case 0xFF43: // restart the radio on the image: its version is in its name
                    Match name = Regex.Match(radio == null ? "" : Encoding.ASCII.GetString(radio.ToArray()), @"RN4871_v(\d)(\d\d)");
                    radio = null;
                    if (radioUpdate != 2 || !name.Success)
                    {
                        throw new Refusal(5, "no radio image to run");
                    }
                    Keep("radio", new[] { byte.Parse(name.Groups[1].Value), byte.Parse(name.Groups[2].Value) });
                    Log("radio firmware " + name.Groups[1].Value + "." + name.Groups[2].Value + " started");
                    radioUpdate = 1;
                    return new byte[0];
                case 0xFF44: // start the radio
                    radioUpdate = 0;
                    return new byte[0];
                default:
                    replyType = KeyClient.UnknownType;
                    return new byte[0];
            }
        }

        /// <summary>
        /// What the key does with a whole response: events the server took are sent, a
        /// configuration it sent is kept, and "telldisabled" drops the configuration.
        /// </summary>
        private void Received(byte[] body)
        {
            if (responseStatus == 200 && !current.Config)
            {
                events -= current.Events;
                Log(current.Events + " events sent");
            }
            else if (responseStatus == 200)
            {
                config = tellDisabled ? null : Encoding.UTF8.GetString(body);
                Log(tellDisabled ? "disabled" : "configuration received");
            }
            responseBody = null;
        }

        /// <summary>
        /// Writes a part at offset into a write done part by part (offset 0 starts it anew); the
        /// parts must come in order.
        /// </summary>
        private static void Append(ref MemoryStream into, uint offset, byte[] data)
        {
            if (offset == 0)
            {
                into = new MemoryStream();
            }
            if (into == null || offset != into.Length)
            {
                throw new Refusal(3, "part out of order");
            }
            into.Write(data, 0, data.Length);
        }

        /// <summary>
        /// A key firmware part (a segment or a raw write). A whole image of this product is run:
        /// the key restarts at the version at bytes 128 and 129; another image is dropped.
        /// </summary>
        private int WriteFirmware(uint offset, uint total, byte[] data)
        {
            Append(ref firmware, offset, data);
            if (firmware.Length > total)
            {
                firmware = null;
                throw new Refusal(3, "firmware longer than announced");
            }
            if (firmware.Length == total)
            {
                byte[] image = firmware.ToArray();
                firmware = null;
                if (image.Length > 129 && image[32] == Id.ProductId)
                {
                    Keep("firmware", image[128] + "." + image[129]);
                    unlocked = false;
                    Update(Id.GetSerialNumber(), fields);
                    Log("restart, firmware " + Id.GetVersionString());
                }
                else
                {
                    Log("firmware image rejected");
                }
            }
            return (int)(offset + data.Length);
        }

        /// <summary>
        /// The key's own value of a field while the state holds what it held when the key set it,
        /// else the value made from the state's.
        /// </summary>
        private object Own(string name, Func<object, object> fromState)
        {
            object[] kept;
            if (own.TryGetValue(name, out kept) && (string)kept[0] == Text(name, null))
            {
                return kept[1];
            }
            own.Remove(name);
            return fromState(Value(name));
        }

        private void Keep(string name, object value)
        {
            own[name] = new object[] { Text(name, null), value };
        }

        private Scripts KeyScripts()
        {
            return (Scripts)Own("script", v =>
            {
                Scripts scripts = new Scripts();
                int version = false.Equals(v) ? 0 : Number("script", 7);
                if (version > 0)
                {
                    scripts.Active = 1;
                    scripts.Slot[1] = ScriptBytes(version);
                }
                return scripts;
            });
        }

        /// <summary>
        /// The radio's major and minor version.
        /// </summary>
        private byte[] Radio()
        {
            return (byte[])Own("radio", v => Array.ConvertAll(Text("radio", "0.0").Split('.'), byte.Parse));
        }

        private void NeedUnlocked(string password)
        {
            if (password != null && !unlocked)
            {
                throw new Refusal(6, "locked by the comm password");
            }
        }

        private void Log(string line)
        {
            syslog.Add(DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " " + line);
        }

        private byte[] Next()
        {
            current = requests.Count > 0 ? requests.Dequeue() : null;
            return current == null ? new byte[0] : Encoding.ASCII.GetBytes(current.Head);
        }

        private Request Current()
        {
            if (current == null)
            {
                throw new Refusal(2, "no request");
            }
            return current;
        }

        /// <summary>
        /// "KEVT", count u16, record size u16, then per event its time and the lock (u32 each).
        /// </summary>
        private Request EventUpload()
        {
            byte[] body = new byte[8 + 8 * events];
            Encoding.ASCII.GetBytes("KEVT").CopyTo(body, 0);
            ByteConverter.WriteUInt16((ushort)events, body, 4);
            ByteConverter.WriteUInt16((ushort)8, body, 6);
            uint now = ByteConverter.ToUnixTime(DateTime.UtcNow);
            for (int i = 0; i < events; i++)
            {
                ByteConverter.WriteUInt32(now - (uint)(events - i) * 60, body, 8 + 8 * i);
                ByteConverter.WriteUInt32(0x4C000001u + (uint)i, body, 12 + 8 * i);
            }
            string head = "POST /endpoint/key/events HTTP/1.1\r\ncontent-type: application/octet-stream\r\ncontent-length: " + body.Length
                + "\r\nx-key-serial: " + Id.ToSerialString('K') + "\r\nx-filesize: " + body.Length + "\r\n\r\n";
            return new Request { Head = head, Body = body, Events = events };
        }

        /// <summary>
        /// The server stand-in's key script of that version.
        /// </summary>
        public static byte[] ScriptBytes(int version)
        {
            return Encoding.ASCII.GetBytes("key script v" + version);
        }

        /// <summary>
        /// The version of a key script, 0 for anything else.
        /// </summary>
        private static int ScriptVersion(byte[] script)
        {
            Match version = Regex.Match(script == null ? "" : Encoding.ASCII.GetString(script), @"^key script v(\d+)$");
            return version.Success ? int.Parse(version.Groups[1].Value) : 0;
        }

        /// <summary>
        /// The server stand-in's Wi-Fi bundle of that version: a 32-byte header, then 6000 bytes.
        /// </summary>
        public static byte[] Bundle(int version)
        {
            byte[] bundle = new byte[32 + 6000];
            Encoding.ASCII.GetBytes("WIFI-BUNDLE v" + version).CopyTo(bundle, 0);
            for (int i = 32; i < bundle.Length; i++)
            {
                bundle[i] = (byte)(i * 7 + version);
            }
            return bundle;
        }

        private static void NeedScript(int script)
        {
            if (script == 0)
            {
                throw new Refusal(1, "no key script");
            }
        }

        private static byte[] U32(int value)
        {
            byte[] d = new byte[4];
            ByteConverter.WriteUInt32((uint)value, d, 0);
            return d;
        }

        private static Dictionary<string, object> Json(string text)
        {
            return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(text);
        }

        private object Value(string name)
        {
            object value;
            fields.TryGetValue(name, out value);
            return value;
        }

        private int Number(string name, int dflt)
        {
            object value = Value(name);
            return value == null ? dflt : Convert.ToInt32(value);
        }

        private string Text(string name, string dflt)
        {
            object value = Value(name);
            return value == null ? dflt : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// The key shown to the enroller's IR window: it answers the SmartPackets the enroller relays
    /// (command 16/0xD5, the sequence in addr).
    /// </summary>
    internal class SimulatedIrKey : IrDevice
    {
        public override byte[] OnIr(int cmd, int sub, int addr, byte[] data)
        {
            SimulatedKey key = SimulatedKey.On(State);
            if (key == null || cmd != 16 || sub != 0xD5)
            {
                return null;
            }
            Packet request = new Packet(85, 0);
            request.Sequence = ByteConverter.ToUInt16(data, 0);
            request.SmartSequence = (ushort)addr;
            request.Payload = data;
            return key.Answer(request).Payload;
        }
    }
}
