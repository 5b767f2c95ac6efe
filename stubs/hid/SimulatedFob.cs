// Stand-in, not part of the product: a fob held to the simulated enroller's front or rear reader
// (the enroller's state field "fob"). It answers the fob protocol of
// 001_App/src/App/Server/Faults/DesfireTransport.cs that the enroller relays, and at the front the
// lock-serial request (IR 0x31/2) with its id.
//
// Fields, only "serial" is required: "serial" 8 hex digits; "reader" "front" (default) or "rear";
// "product" (default 90); "firmware" major.minor (default "2.1"); "battery" mV (default 2950);
// "label" (default "Fob"); "events" events it recorded (default 2; each new value adds that many);
// "otherSystem": true, it holds the access code of another system: "accessCode" { "key", "value" }
// (base64; default key 7g==, no value), which the server stand-in can send as a known fob's old
// code. One serial is one fob for the whole process: what is written on it lasts.
using System;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using App.Credentials;
using App.Server;
using App.Server.Faults;

namespace Stubs.Hid
{
    internal class SimulatedFob : IrDevice
    {
        private static readonly Dictionary<uint, Fob> Fobs = new Dictionary<uint, Fob>();

        /// <summary>
        /// What a fob holds.
        /// </summary>
        private class Fob
        {
            public string Firmware;
            public bool OtherSystem;
            public byte[] Code;
            public bool Open;
            public uint ConfigId;
            public List<byte[]> Files = new List<byte[]>();
            public TimeSpan? Clock;
            public bool ClockReporting;
            public int Events;
            public object EventsSeen;
            public MemoryStream Image;
        }

        public override byte[] OnIr(int cmd, int sub, int addr, byte[] data)
        {
            Dictionary<string, object> fields = State as Dictionary<string, object>;
            if (fields == null)
            {
                return null;
            }
            uint serial = uint.Parse(Convert.ToString(fields["serial"]), NumberStyles.HexNumber);
            Fob fob;
            lock (Fobs)
            {
                if (!Fobs.TryGetValue(serial, out fob))
                {
                    Fobs[serial] = fob = new Fob { Firmware = Text(fields, "firmware", "2.1"), OtherSystem = true.Equals(Field(fields, "otherSystem", null)) };
                    fob.Code = fob.OtherSystem ? OtherCode(Field(fields, "accessCode", null) as Dictionary<string, object>) : null;
                }
            }
            object events = Field(fields, "events", 2);
            if (!events.Equals(fob.EventsSeen))
            {
                fob.EventsSeen = events;
                fob.Events += Convert.ToInt32(events);
            }
            int reader = Text(fields, "reader", "front") == "rear" ? 1 : 0;
            string[] version = fob.Firmware.Split('.');
            byte[] id = { Convert.ToByte(Field(fields, "product", 90)), byte.Parse(version[0]), byte.Parse(version[1]), 0,
                (byte)(serial >> 24), (byte)(serial >> 16), (byte)(serial >> 8), (byte)serial };
            if (cmd == BatteryLockSetup.LockCommand && sub == 2)
            {
                return reader == 0 ? id : null;
            }
            if (cmd != DesfireTransport.FobCommand || addr != reader)
            {
                return null;
            }
            return Answer(fob, fields, id, sub, data);
        }

        private static byte[] Answer(Fob fob, Dictionary<string, object> fields, byte[] id, int op, byte[] data)
        {
            switch (op)
            {
                case DesfireTransport.Identify:
                    return Reply(0, new byte[] { 1 });
                case DesfireTransport.ReadInfo:
                    byte[] info = new byte[15];
                    id.CopyTo(info, 0);
                    ByteConverter.WriteUInt32(fob.ConfigId, info, 8);
                    ByteConverter.WriteUInt16((ushort)Convert.ToInt32(Field(fields, "battery", 2950)), info, 12);
                    info[14] = (byte)(fob.OtherSystem ? 1 : 0);
                    return Reply(0, ByteConverter.Concat(info, Encoding.UTF8.GetBytes(Text(fields, "label", "Fob"))));
                case DesfireTransport.ReadEventLog:
                    return Reply(0, EventLog(fob));
                case DesfireTransport.ClearEventLog:
                    fob.Events = 0;
                    return Reply(0);
                case DesfireTransport.WriteClock:
                    LockDateTime clock = LockDateTime.Parse(data, 0);
                    fob.Clock = new DateTime(2000 + clock.Year, clock.Month, clock.Day, clock.Hour, clock.Minute, clock.Second) - DateTime.UtcNow;
                    return Reply(0);
                case DesfireTransport.WriteClockReporting:
                    fob.ClockReporting = data[0] != 0;
                    return Reply(0);
                case DesfireTransport.WriteAccessCode:
                    byte[] code = ByteConverter.Slice(data, 1, data.Length);
                    if (!Opens(fob, code))
                    {
                        return Reply(1);
                    }
                    fob.Open = true;
                    if (fob.Code == null)
                    {
                        fob.Code = code;
                    }
                    return Reply(0);
                case DesfireTransport.Reset:
                    if (!Opens(fob, data))
                    {
                        return Reply(1);
                    }
                    Clear(fob);
                    return Reply(0);
                case DesfireTransport.ClearAll:
                    Clear(fob);
                    return Reply(0);
                case DesfireTransport.WriteConfigId:
                    if (!fob.Open)
                    {
                        return Reply(1);
                    }
                    fob.ConfigId = ByteConverter.ToUInt32(data, 0);
                    return Reply(0);
                case DesfireTransport.WriteConfigFile:
                    return fob.Open ? Reply(WriteFile(fob, data)) : Reply(1);
                case DesfireTransport.WriteFirmware:
                    int offset = (int)ByteConverter.ToUInt32(data, 0);
                    if (offset == 0)
                    {
                        fob.Image = new MemoryStream();
                    }
                    if (fob.Image == null || offset != fob.Image.Length)
                    {
                        return Reply(2);
                    }
                    fob.Image.Write(data, 8, data.Length - 8);
                    return Reply(0);
                case DesfireTransport.FinishFirmware:
                    Match head = fob.Image == null ? Match.Empty : Regex.Match(Encoding.ASCII.GetString(fob.Image.ToArray(), 0, (int)Math.Min(64, fob.Image.Length)), @"^FOB-FIRMWARE (\d+\.\d+)\n");
                    if (!head.Success)
                    {
                        return Reply(2);
                    }
                    fob.Firmware = head.Groups[1].Value;
                    fob.Image = null;
                    return Reply(0);
                default:
                    return Reply(2);
            }
        }

        /// <summary>
        /// Another system's code as the program writes it, [key length][key][value].
        /// </summary>
        private static byte[] OtherCode(Dictionary<string, object> code)
        {
            if (code == null)
            {
                return new byte[] { 1, 0xEE };
            }
            byte[] key = Convert.FromBase64String(Text(code, "key", ""));
            byte[] value = Convert.FromBase64String(Text(code, "value", ""));
            return ByteConverter.Concat(ByteConverter.Concat(new byte[] { (byte)key.Length }, key), value);
        }

        /// <summary>
        /// A fob with no code opens with any; else only its own.
        /// </summary>
        private static bool Opens(Fob fob, byte[] code)
        {
            return fob.Code == null || fob.Code.SequenceEqual(code);
        }

        private static void Clear(Fob fob)
        {
            fob.Code = null;
            fob.OtherSystem = false;
            fob.Open = false;
            fob.ConfigId = 0;
            fob.Files.Clear();
        }

        /// <summary>
        /// [index][offset u16][length u16][data]; file 0 at offset 0 replaces all files.
        /// </summary>
        private static int WriteFile(Fob fob, byte[] data)
        {
            int index = data[0];
            int offset = ByteConverter.ToUInt16(data, 1);
            int length = ByteConverter.ToUInt16(data, 3);
            if (index == 0 && offset == 0)
            {
                fob.Files.Clear();
            }
            if (index > fob.Files.Count || offset + data.Length - 5 > length)
            {
                return 2;
            }
            if (index == fob.Files.Count)
            {
                fob.Files.Add(new byte[length]);
            }
            Array.Copy(data, 5, fob.Files[index], offset, data.Length - 5);
            return 0;
        }

        /// <summary>
        /// The events, 16 bytes each: [its clock, LockDateTime][number u32][0 0 0 0].
        /// </summary>
        private static byte[] EventLog(Fob fob)
        {
            int count = Math.Min(fob.Events, 200);
            byte[] log = new byte[16 * count];
            DateTime now = DateTime.UtcNow + (fob.Clock ?? TimeSpan.Zero);
            for (int i = 0; i < count; i++)
            {
                new LockDateTime { Year = (byte)(now.Year - 2000), Month = (byte)now.Month, Day = (byte)now.Day, Hour = (byte)now.Hour,
                    Minute = (byte)now.Minute, Second = (byte)now.Second, IsValid = fob.Clock != null, Weekday = (byte)now.DayOfWeek }.WriteTo(log, 16 * i);
                ByteConverter.WriteUInt32((uint)(i + 1), log, 16 * i + 8);
            }
            return log;
        }

        internal static byte[] Reply(int result, byte[] data = null)
        {
            byte[] reply = new byte[2];
            ByteConverter.WriteUInt16((ushort)result, reply, 0);
            return data == null ? reply : ByteConverter.Concat(reply, data);
        }

        internal static object Field(Dictionary<string, object> fields, string name, object dflt)
        {
            object value;
            return fields.TryGetValue(name, out value) && value != null ? value : dflt;
        }

        private static string Text(Dictionary<string, object> fields, string name, string dflt)
        {
            return Convert.ToString(Field(fields, name, dflt), CultureInfo.InvariantCulture);
        }
    }
}
