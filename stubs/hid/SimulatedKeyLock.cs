// Stand-in, not part of the product: the lock side of a simulated USB-C key, for
// stubs/hid/SimulatedUsbKey.cs. It answers the lock SmartPackets of
// 001_App/src/NordeVel/KeyApi/KeyClient.Lock.cs (the table of types is there) for the lock on the
// key, the device's "lock" state field (stubs/hid/SimulatedLock.cs), and raises the lock events
// 001_App/src/App/Server/Faults/UsbSmartKey.Lock.cs reads (event packets, status 16 + kind).
//
// Use from the device stand-in, with its Raise (queues an event packet for the host):
//   Packet reply = SimulatedKeyLock.Answer(Entry, request, Raise) ?? key.Answer(request);
//   SimulatedKeyLock.Answer(Entry, null, Raise);   // while the host waits: lock put in or taken out
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using App.Credentials;
using NordeVel.KeyApi;

namespace Stubs.Hid
{
    internal class SimulatedKeyLock
    {
        private const int Alarm = 16, Heartbeat = 17, Session = 18;

        /// <summary>
        /// The lock side of each device (the owner of its Raise).
        /// </summary>
        private static readonly ConditionalWeakTable<object, SimulatedKeyLock> Keys = new ConditionalWeakTable<object, SimulatedKeyLock>();

        private bool? lockWasIn;
        private readonly Dictionary<ushort, byte[]> results = new Dictionary<ushort, byte[]>();

        /// <summary>
        /// The reply to a lock SmartPacket (types 0xFF50 to 0xFF5F), or null for any other
        /// request. A null request only reports the lock put in or taken out.
        /// </summary>
        public static Packet Answer(DeviceEntry entry, Packet request, Action<Packet> raise)
        {
            SimulatedKeyLock side = Keys.GetValue(raise.Target, device => new SimulatedKeyLock());
            lock (side)
            {
                SimulatedLock inside = SimulatedLock.In(entry.State);
                if (side.lockWasIn != null && side.lockWasIn != (inside != null))
                {
                    raise(inside != null ? Event(Session, Info(inside)) : Event(Heartbeat, null));
                }
                side.lockWasIn = inside != null;
                if (request == null || request.Type != 85 || request.Sequence < 0xFF50 || request.Sequence > 0xFF5F)
                {
                    return null;
                }
                ushort type = ByteConverter.ToUInt16(request.Payload, 0);
                byte[] args = ByteConverter.Slice(request.Payload, 2, request.Payload.Length);
                byte[] data = side.Handle(inside, type, request.SmartSequence, args, raise);
                Packet reply = new Packet(32, 0);
                reply.SmartSequence = request.SmartSequence;
                reply.Sequence = data == null ? KeyClient.UnknownType : KeyClient.Done;
                reply.Payload = ByteConverter.Concat(new byte[2], data ?? new byte[0]);
                ByteConverter.WriteUInt16(reply.Sequence, reply.Payload, 0);
                return reply;
            }
        }

        /// <summary>
        /// The reply data; null for a type the key does not know. A command carried out later
        /// raises its result, or a Heartbeat when the lock is gone.
        /// </summary>
        private byte[] Handle(SimulatedLock inside, ushort type, ushort seq, byte[] args, Action<Packet> raise)
        {
            byte[] none = new byte[0];
            switch (type)
            {
                case 0xFF50: // lock info
                    return inside == null ? none : Info(inside);
                case 0xFF51: // program a first-generation lock
                case 0xFF52: // download its events
                case 0xFF53: // read its status
                case 0xFF5A: // apply a second-generation configuration
                    if (inside == null)
                    {
                        raise(Event(Heartbeat, null));
                        return none;
                    }
                    int status = 0;
                    byte[] password = type == 0xFF5A ? null : ByteConverter.Slice(args, 4, 12);
                    if (type == 0xFF51)
                    {
                        status = inside.Configure(password, ByteConverter.Slice(args, 12, args.Length));
                        status = status == 14 ? 189 : status;
                    }
                    else if (type == 0xFF5A)
                    {
                        status = !inside.Gen2 ? 85 : inside.Apply(args) ? 0 : -1;
                    }
                    else
                    {
                        results[seq] = type == 0xFF52 ? inside.DownloadEvents(password) : inside.Status();
                    }
                    if (status < 0)
                    {
                        lockWasIn = false;
                        raise(Event(Heartbeat, null));
                        return none;
                    }
                    byte[] result = new byte[32];
                    ByteConverter.WriteUInt16(type, result, 0);
                    ByteConverter.WriteUInt16(seq, result, 2);
                    ByteConverter.WriteUInt16((ushort)status, result, 4);
                    Encoding.ASCII.GetBytes(status == 0 ? "OK" : "refused").CopyTo(result, 8);
                    raise(Event(Alarm, result));
                    return none;
                case 0xFF54: // a command's result data
                    byte[] found;
                    return results.TryGetValue(ByteConverter.ToUInt16(args, 4), out found) ? found : none;
                case 0xFF55: // reload
                case 0xFF56: // release
                case 0xFF57: // clock
                    return none;
                case 0xFF59: // second-generation events: count (-1) or one
                    int index = (int)ByteConverter.ToUInt32(args, 4);
                    if (inside == null || index >= inside.EventCount)
                    {
                        return none;
                    }
                    byte[] count = new byte[4];
                    ByteConverter.WriteUInt32((uint)inside.EventCount, count, 0);
                    return index < 0 ? count : inside.Event(index);
                case 0xFF5C: // public info
                    return inside == null ? none : inside.PublicInfo();
                default:
                    return null;
            }
        }

        private static byte[] Info(SimulatedLock inside)
        {
            byte[] info = new byte[9];
            inside.Id.GetBytes().CopyTo(info, 0);
            info[8] = (byte)(inside.Configured ? 1 : 0);
            return info;
        }

        private static Packet Event(int kind, byte[] payload)
        {
            Packet e = new Packet(64, kind);
            e.Payload = payload;
            return e;
        }
    }
}
