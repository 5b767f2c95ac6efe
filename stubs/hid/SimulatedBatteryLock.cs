// Stand-in, not part of the product: a battery lock (a knob lock) held to the simulated enroller
// (the enroller's state field "batteryLock"). It answers the lock protocol of
// 001_App/src/App/Server/BatteryLockSetup.cs that the enroller relays, the lock-serial request
// (IR 0x31/2) with its id, and the fob protocol's Identify as a lock.
//
// Fields, only "serial" is required: "serial" 8 hex digits; "reader" "front" (default) or "rear";
// "product" (default 150, a battery lock model; another code makes it a lock the enroller does
// not set up); "firmware" major.minor (default "1.4"); "battery" mV (default 3000); "events"
// openings it recorded (default 3; each new value adds that many). One serial is one lock for the
// whole process: what the server sets on it lasts.
//
// It takes what the server answers to its challenge (BatteryLockSetup) only when the MAC, the
// first 16 bytes of HMAC-SHA256 under its secret over the header and record, is right and the
// header is that of its last challenge (an adjustKnobClock needs no challenge, and moves the
// clock by at most 10 minutes). Its secret is the 20 key bytes of the EncKeyConfig it was last
// given with changeSecrets, zeros until then.
using System;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using App.Credentials;
using App.Server;
using App.Server.Faults;

namespace Stubs.Hid
{
    internal class SimulatedBatteryLock : IrDevice
    {
        private static readonly Dictionary<uint, Lock> Locks = new Dictionary<uint, Lock>();

        private class Lock
        {
            public byte[] Secret = new byte[20];
            public uint KeyId;
            public bool KnobSynced;
            public ushort Revision;
            public KnobConfig Knob = new KnobConfig();
            public LockOtherConfig Other = new LockOtherConfig();
            public TimeSpan? Clock;
            public EncMessageHeader Challenge;
            public uint Counter;
            public int Events;
            public object EventsSeen;
        }

        public override byte[] OnIr(int cmd, int sub, int addr, byte[] data)
        {
            Dictionary<string, object> fields = State as Dictionary<string, object>;
            if (fields == null)
            {
                return null;
            }
            uint serial = uint.Parse(Convert.ToString(fields["serial"]), NumberStyles.HexNumber);
            Lock lk;
            lock (Locks)
            {
                if (!Locks.TryGetValue(serial, out lk))
                {
                    Locks[serial] = lk = new Lock();
                }
            }
            object events = SimulatedFob.Field(fields, "events", 3);
            if (!events.Equals(lk.EventsSeen))
            {
                lk.EventsSeen = events;
                lk.Events += Convert.ToInt32(events);
            }
            int reader = Convert.ToString(SimulatedFob.Field(fields, "reader", "front")) == "rear" ? 1 : 0;
            string[] version = Convert.ToString(SimulatedFob.Field(fields, "firmware", "1.4"), CultureInfo.InvariantCulture).Split('.');
            byte[] id = { Convert.ToByte(SimulatedFob.Field(fields, "product", 150)), byte.Parse(version[0]), byte.Parse(version[1]), 0,
                (byte)(serial >> 24), (byte)(serial >> 16), (byte)(serial >> 8), (byte)serial };
            if (cmd == DesfireTransport.FobCommand && sub == DesfireTransport.Identify && addr == reader)
            {
                return SimulatedFob.Reply(0, new byte[] { 2 });
            }
            if (cmd != BatteryLockSetup.LockCommand || reader != 0)
            {
                return null;
            }
            switch (sub)
            {
                case 2:
                    return id;
                case BatteryLockSetup.ReadInfo:
                    return SimulatedFob.Reply(0, Info(lk, id, (ushort)Convert.ToInt32(SimulatedFob.Field(fields, "battery", 3000))));
                case BatteryLockSetup.Challenge:
                    lk.Challenge = new EncMessageHeader { Channel = data[0], Sequence = (ushort)++lk.Counter, Counter = lk.Counter };
                    RandomNumberGenerator.Create().GetBytes(lk.Challenge.Nonce);
                    return SimulatedFob.Reply(0, lk.Challenge.ToBytes());
                case BatteryLockSetup.Apply:
                    return Apply(lk, data);
                default:
                    return SimulatedFob.Reply(2);
            }
        }

        /// <summary>
        /// Its LockInfo (the key config without its keys) and KnobBasicInfo.
        /// </summary>
        private static byte[] Info(Lock lk, byte[] id, ushort millivolts)
        {
            LockInfo info = new LockInfo { LockId = id, Revision = lk.Revision, Battery = (byte)Math.Min(100, Math.Max(0, (millivolts - 2400) / 6)) };
            info.KeyConfig.Id = lk.KeyId;
            KnobBasicInfo basic = new KnobBasicInfo { Serial = id, Version = new byte[] { id[1], id[2] }, IsEnabled = lk.KnobSynced, Voltage = millivolts };
            basic.Clock = Clock(DateTime.UtcNow + (lk.Clock ?? TimeSpan.Zero), lk.Clock != null);
            return ByteConverter.Concat(info.ToBytes(), basic.ToBytes());
        }

        private static byte[] Apply(Lock lk, byte[] data)
        {
            if (data == null || data.Length < EncMessageHeader.Size + 16)
            {
                return SimulatedFob.Reply(2);
            }
            byte[] signed = ByteConverter.Slice(data, 0, data.Length - 16);
            EncMessageHeader header = EncMessageHeader.Parse(data, 0);
            EncMessageHeader challenge = lk.Challenge;
            bool fresh = header.Channel == BatteryLockSetup.AdjustKnobClockChannel
                || (challenge != null && header.Channel == challenge.Channel && header.Nonce.SequenceEqual(challenge.Nonce));
            if (!fresh || !ByteConverter.Slice(ByteConverter.HmacSha256(lk.Secret, signed), 0, 16).SequenceEqual(ByteConverter.Slice(data, data.Length - 16, data.Length)))
            {
                return SimulatedFob.Reply(3);
            }
            lk.Challenge = null;
            byte[] record = ByteConverter.Slice(signed, EncMessageHeader.Size, signed.Length);
            switch (header.Channel)
            {
                case BatteryLockSetup.SetKnobClockChannel:
                    lk.Clock = Time(KnobAdjustClock.Parse(record, 0).Clock) - DateTime.UtcNow;
                    break;
                case BatteryLockSetup.AdjustKnobClockChannel:
                    short offset = KnobAdjustClock.Parse(record, 0).Offset;
                    if (lk.Clock == null || Math.Abs(offset) > 600)
                    {
                        return SimulatedFob.Reply(3);
                    }
                    lk.Clock += TimeSpan.FromSeconds(offset);
                    break;
                case BatteryLockSetup.ChangeSecretsChannel:
                    EncKeyConfig keys = LockKeySector.Parse(record, 0).Config;
                    lk.Secret = ByteConverter.Slice(keys.ToBytes(), 4, 24);
                    lk.KeyId = keys.Id;
                    lk.KnobSynced = false;
                    break;
                case BatteryLockSetup.SyncKnobSecretChannel:
                    if (EncKeyConfig.Parse(record, 0).Id != lk.KeyId)
                    {
                        return SimulatedFob.Reply(4);
                    }
                    lk.KnobSynced = true;
                    break;
                case BatteryLockSetup.ReadEventsChannel:
                    byte[] events = Events(lk);
                    lk.Events = 0;
                    return SimulatedFob.Reply(0, events);
                case BatteryLockSetup.SetKnobConfigChannel:
                    KnobConfigReq request = KnobConfigReq.Parse(record, 0);
                    lk.Knob = request.Config;
                    lk.Revision = request.Sequence;
                    break;
                case BatteryLockSetup.SetOtherConfigChannel:
                    lk.Other = LockOtherConfig.Parse(record, 0);
                    break;
                default:
                    return SimulatedFob.Reply(2);
            }
            return SimulatedFob.Reply(0);
        }

        /// <summary>
        /// Its openings, alternately with a fob and a phone, at its clock.
        /// </summary>
        private static byte[] Events(Lock lk)
        {
            int count = Math.Min(lk.Events, 100);
            byte[] events = new byte[count * BatteryLockSetup.EventSize];
            LockDateTime now = Clock(DateTime.UtcNow + (lk.Clock ?? TimeSpan.Zero), lk.Clock != null);
            for (int i = 0; i < count; i++)
            {
                int at = i * BatteryLockSetup.EventSize;
                events[at] = (byte)(i % 2 == 0 ? 1 : 2);
                if (i % 2 == 0)
                {
                    new FobOpenRequest { Clock = now, Confirmed = true, Slot = (byte)i }.WriteTo(events, at + 1);
                }
                else
                {
                    PhoneOpenRequest phone = new PhoneOpenRequest { Confirmed = true, Slot = (byte)i };
                    now.WriteTo(phone.Clock.Bytes, 0);
                    phone.WriteTo(events, at + 1);
                }
            }
            return events;
        }

        private static LockDateTime Clock(DateTime t, bool valid)
        {
            return new LockDateTime { Year = (byte)(t.Year - 2000), Month = (byte)t.Month, Day = (byte)t.Day, Hour = (byte)t.Hour,
                Minute = (byte)t.Minute, Second = (byte)t.Second, IsValid = valid, Weekday = (byte)t.DayOfWeek };
        }

        private static DateTime Time(LockDateTime c)
        {
            return new DateTime(2000 + c.Year, c.Month, c.Day, c.Hour, c.Minute, c.Second, DateTimeKind.Utc);
        }
    }
}
