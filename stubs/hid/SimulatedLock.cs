// Stand-in, not part of the product: a simulated lock, for the simulated devices that program
// locks (the lock programmer, stubs/hid/SimulatedProgrammer.cs, and the USB-C key,
// stubs/hid/SimulatedKeyLock.cs). A lock is the JSON object in the device's "lock" state field:
//   "serial" 8 hex digits (required); "type" 1 first generation (default) or 2 second generation;
//   "password" 16 hex digits (default 16 zeros); "configured" true/false (default false);
//   "events" events recorded and not downloaded (default 3; each new value adds that many);
//   "loose": true, it falls out when it is being configured (until the field's value is edited).
// One serial is one lock for the whole process: what it keeps (configuration, events) lasts when it
// is taken out and put back, or put in another device.
using System;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Web.Script.Serialization;
using App.Credentials;

namespace Stubs.Hid
{
    internal class SimulatedLock
    {
        public const int EndRecord = 50;

        private static readonly Dictionary<uint, SimulatedLock> Locks = new Dictionary<uint, SimulatedLock>();

        public DeviceId Id;
        public bool Configured;
        public byte[] Password;
        private byte[] config = new byte[0];
        private int events;
        private int? eventsSeen;
        private bool loose;
        private string stateText;
        private string fellOut;

        /// <summary>
        /// The lock in the device's "lock" field when it is in (not absent, null, false, or
        /// fallen out), else null.
        /// </summary>
        public static SimulatedLock In(Dictionary<string, object> state)
        {
            object value;
            state.TryGetValue("lock", out value);
            Dictionary<string, object> fields = value as Dictionary<string, object>;
            if (fields == null)
            {
                return null;
            }
            uint serial = uint.Parse(Convert.ToString(fields["serial"]), NumberStyles.HexNumber);
            lock (Locks)
            {
                SimulatedLock found;
                if (!Locks.TryGetValue(serial, out found))
                {
                    Locks[serial] = found = new SimulatedLock();
                    found.Configured = true.Equals(Field(fields, "configured"));
                }
                found.Update(serial, fields);
                return found.fellOut == null ? found : null;
            }
        }

        private void Update(uint serial, Dictionary<string, object> fields)
        {
            stateText = new JavaScriptSerializer().Serialize(fields);
            if (fellOut != stateText)
            {
                fellOut = null;
            }
            object type = Field(fields, "type");
            Id = new DeviceId(new byte[] { (byte)(type == null ? 1 : Convert.ToInt32(type)), 1, 0, 0, (byte)(serial >> 24), (byte)(serial >> 16), (byte)(serial >> 8), (byte)serial }, 0);
            object password = Field(fields, "password");
            Password = password == null ? new byte[8] : ByteConverter.FromHex(Convert.ToString(password));
            loose = true.Equals(Field(fields, "loose"));
            object recorded = Field(fields, "events");
            int count = recorded == null ? 3 : Convert.ToInt32(recorded);
            if (eventsSeen != count)
            {
                events += count;
                eventsSeen = count;
            }
        }

        public bool Gen2
        {
            get { return Id.GetLockType() == 2; }
        }

        /// <summary>
        /// A loose lock falls out now: false, and it stays out until its field is edited.
        /// </summary>
        private bool StaysIn()
        {
            if (loose)
            {
                fellOut = stateText;
                return false;
            }
            return true;
        }

        /// <summary>
        /// The first-generation event download: 7-byte records [1][time u32][user u16], then the
        /// end record [50]. Only the right password gets the events, which are then gone from the
        /// lock.
        /// </summary>
        public byte[] DownloadEvents(byte[] password)
        {
            MemoryStream records = new MemoryStream();
            if (password.SequenceEqual(Password))
            {
                uint now = ByteConverter.ToUnixTime(DateTime.UtcNow);
                for (int i = 0; i < events; i++)
                {
                    byte[] record = new byte[7];
                    record[0] = 1;
                    ByteConverter.WriteUInt32(now - (uint)(events - i) * 60, record, 1);
                    ByteConverter.WriteUInt16((ushort)(100 + i), record, 5);
                    records.Write(record, 0, 7);
                }
                events = 0;
            }
            records.Write(new byte[] { EndRecord, 0, 0, 0, 0, 0, 0 }, 0, 7);
            return records.ToArray();
        }

        /// <summary>
        /// The 49-byte status, seven 7-byte records each starting with its number 1 to 7:
        /// [1][serial 4][configured u8][type u8], [2][events waiting u16][CRC-16 of the
        /// configuration u16][0][0], then zeros.
        /// </summary>
        public byte[] Status()
        {
            byte[] status = new byte[49];
            for (int i = 0; i < 7; i++)
            {
                status[7 * i] = (byte)(i + 1);
            }
            Id.GetSerialBytes().CopyTo(status, 1);
            status[5] = (byte)(Configured ? 1 : 0);
            status[6] = (byte)Id.GetLockType();
            ByteConverter.WriteUInt16((ushort)events, status, 8);
            ByteConverter.WriteUInt16(ByteConverter.Crc16(config, 0, config.Length), status, 10);
            return status;
        }

        /// <summary>
        /// Configures a first-generation lock: 0 done, 14 wrong password, -1 the lock fell out.
        /// </summary>
        public int Configure(byte[] password, byte[] configuration)
        {
            if (!StaysIn())
            {
                return -1;
            }
            if (!password.SequenceEqual(Password))
            {
                return 14;
            }
            config = configuration;
            Configured = true;
            return 0;
        }

        /// <summary>
        /// A second-generation lock's public info: [lock id 8][configured u8][CRC-16 of the
        /// configuration u16].
        /// </summary>
        public byte[] PublicInfo()
        {
            byte[] info = new byte[11];
            Id.GetBytes().CopyTo(info, 0);
            info[8] = (byte)(Configured ? 1 : 0);
            ByteConverter.WriteUInt16(ByteConverter.Crc16(config, 0, config.Length), info, 9);
            return info;
        }

        public int EventCount
        {
            get { return events; }
        }

        /// <summary>
        /// A second-generation event: [index u32][time u32][kind 1][0].
        /// </summary>
        public byte[] Event(int index)
        {
            byte[] record = new byte[10];
            ByteConverter.WriteUInt32((uint)index, record, 0);
            ByteConverter.WriteUInt32(ByteConverter.ToUnixTime(DateTime.UtcNow) - (uint)(events - index) * 60, record, 4);
            record[8] = 1;
            return record;
        }

        /// <summary>
        /// Applies a second-generation configuration (JSON); the events were saved before, so
        /// they are cleared. False when the lock fell out.
        /// </summary>
        public bool Apply(byte[] json)
        {
            if (!StaysIn())
            {
                return false;
            }
            config = json;
            Configured = true;
            events = 0;
            return true;
        }

        private static object Field(Dictionary<string, object> fields, string name)
        {
            object value;
            fields.TryGetValue(name, out value);
            return value;
        }
    }
}
