// Stand-in, not part of the product: the simulated lock programmer (USB product id 323) behind
// stubs/hid/NativeMethods.cs. It answers the 8-byte-header frames that
// 001_App/src/App/Server/Faults/LandeRenProgrammer.cs speaks, for the lock in it
// (stubs/hid/SimulatedLock.cs).
using System;
using System.Globalization;
using App.Credentials;

namespace Stubs.Hid
{
    /// <summary>
    /// A request is [cmd][status][len u16][addr u16][CRC of bytes 0..5], then len payload bytes and
    /// their CRC. A reply echoes cmd, status and addr, with an error word in bytes 6..7 (0 ok,
    /// 8 the lock is gone, 9 unknown command, 15 no answer from the lock), then the payload and its
    /// CRC. Commands: 1 the programmer's id (bytes 4..11 of the payload); 2 with status 18 read the
    /// lock id, 20 configure, 22 read the events and 23 the status (both streamed: one 7-byte
    /// record per report after the header), 24 reload; 3 passes an operation to a second-generation
    /// lock (status 1 public info, 2 event count, 3 the event at addr, 4 apply the JSON
    /// configuration); 6 writes firmware at (status &lt;&lt; 16 | addr). A lock put in or taken out is
    /// reported with an unasked frame, cmd 2 and status 16 or 17. Firmware whose image names a
    /// version (bytes 3 and 4) is run from the next other command on, until "version" is edited.
    /// State: "version" major.minor (default "1.03"), "lock" the lock in it (SimulatedLock).
    /// </summary>
    internal class SimulatedProgrammer : SimulatedDevice
    {
        private const int ProductCode = 323 & 0xFF;
        private const int ImageSize = 131586;

        private readonly object sync = new object();
        private byte[] frame;
        private int filled;
        private byte[] image;
        private string[] upgrade;
        private bool? lockWasIn;

        protected override void OnReport(byte[] report)
        {
            lock (sync)
            {
                if (frame == null)
                {
                    if (ByteConverter.Crc16(report, 0, 6) != ByteConverter.ToUInt16(report, 6))
                    {
                        Console.Error.WriteLine("lock programmer: report without a valid header dropped");
                        return;
                    }
                    int length = ByteConverter.ToUInt16(report, 2);
                    frame = new byte[length == 0 ? 8 : 10 + length];
                    filled = 0;
                }
                int n = Math.Min(report.Length, frame.Length - filled);
                Array.Copy(report, 0, frame, filled, n);
                filled += n;
                if (filled == frame.Length)
                {
                    byte[] request = frame;
                    frame = null;
                    Handle(request);
                }
            }
        }

        /// <summary>
        /// Reports the lock put in or taken out.
        /// </summary>
        protected override void Tick()
        {
            lock (sync)
            {
                SimulatedLock inside = SimulatedLock.In(Entry.State);
                if (lockWasIn != null && lockWasIn != (inside != null))
                {
                    Reply(2, inside != null ? 16 : 17, 0, 0, LockId(inside, 20, 0));
                }
                lockWasIn = inside != null;
            }
        }

        private void Handle(byte[] request)
        {
            int cmd = request[0];
            int status = request[1];
            int addr = ByteConverter.ToUInt16(request, 4);
            byte[] payload = request.Length > 8 ? ByteConverter.Slice(request, 8, request.Length - 2) : new byte[0];
            if (request.Length > 8 && ByteConverter.Crc16(request, 8, -1) != 0)
            {
                Console.Error.WriteLine("lock programmer: frame with a bad payload CRC dropped");
                return;
            }
            if (cmd == 6)
            {
                WriteImage(status << 16 | addr, payload);
                Reply(6, status, addr, 0, null);
                return;
            }
            if (image != null)
            {
                Run();
            }
            SimulatedLock inside = SimulatedLock.In(Entry.State);
            lockWasIn = inside != null;
            if (cmd == 1)
            {
                byte[] id = new byte[12];
                string[] version = Version().Split('.');
                uint serial;
                uint.TryParse(Entry.Serial, NumberStyles.HexNumber, null, out serial);
                new byte[] { ProductCode, byte.Parse(version[0]), byte.Parse(version[1]), 0, (byte)(serial >> 24), (byte)(serial >> 16), (byte)(serial >> 8), (byte)serial }.CopyTo(id, 4);
                Reply(1, status, addr, 0, id);
            }
            else if (cmd == 2 && status == 18)
            {
                Reply(2, 18, addr, 0, LockId(inside, 20, 0));
            }
            else if (cmd == 2 && inside == null)
            {
                Reply(2, status, addr, 15, null);
            }
            else if (cmd == 2 && status == 20 && payload.Length == 204)
            {
                int result = inside.Configure(ByteConverter.Slice(payload, 24, 32), ByteConverter.Slice(payload, 76, 204));
                if (result < 0)
                {
                    lockWasIn = false;
                    Reply(2, 20, addr, 15, null);
                }
                else
                {
                    Reply(2, 20, addr, 0, LockId(inside, result == 0 ? 20 : 19, result));
                }
            }
            else if (cmd == 2 && (status == 22 || status == 23) && payload.Length == 76)
            {
                byte[] records = status == 22 ? inside.DownloadEvents(ByteConverter.Slice(payload, 24, 32)) : inside.Status();
                Reply(2, status, addr, 0, null, records.Length);
                for (int offset = 0; offset < records.Length; offset += 7)
                {
                    Send(ByteConverter.Slice(records, offset, offset + 7));
                }
            }
            else if (cmd == 2 && status == 24)
            {
                Reply(2, 24, addr, 0, LockId(inside, 20, 0));
            }
            else if (cmd == 3)
            {
                Gen2(inside, status, addr, payload);
            }
            else
            {
                Reply(cmd, status, addr, 9, null);
            }
        }

        private void Gen2(SimulatedLock inside, int operation, int addr, byte[] payload)
        {
            if (inside == null || !inside.Gen2)
            {
                Reply(3, operation, addr, inside == null ? 8 : 9, null);
                return;
            }
            byte[] count = new byte[4];
            ByteConverter.WriteUInt32((uint)inside.EventCount, count, 0);
            switch (operation)
            {
                case 1:
                    Reply(3, 1, addr, 0, inside.PublicInfo());
                    break;
                case 2:
                    Reply(3, 2, addr, 0, count);
                    break;
                case 3:
                    Reply(3, 3, addr, addr < inside.EventCount ? 0 : 9, addr < inside.EventCount ? inside.Event(addr) : null);
                    break;
                case 4:
                    bool applied = inside.Apply(payload);
                    lockWasIn = applied;
                    Reply(3, 4, addr, applied ? 0 : 8, null);
                    break;
                default:
                    Reply(3, operation, addr, 9, null);
                    break;
            }
        }

        /// <summary>
        /// The 12-byte lock reply [kind][sub-kind][0][flags][lock id 8]: kind 16 and a blank id
        /// when no lock is in; flags 2 for a configured lock.
        /// </summary>
        private static byte[] LockId(SimulatedLock inside, int kind, int subKind)
        {
            byte[] reply = new byte[12];
            if (inside == null)
            {
                reply[0] = 16;
                return reply;
            }
            reply[0] = (byte)kind;
            reply[1] = (byte)subKind;
            reply[3] = (byte)(inside.Configured ? 2 : 0);
            inside.Id.GetBytes().CopyTo(reply, 4);
            return reply;
        }

        /// <summary>
        /// The header with length, then the payload and its CRC when there is one (length is
        /// given apart for a streamed reply, whose records follow in their own reports).
        /// </summary>
        private void Reply(int cmd, int status, int addr, int error, byte[] payload, int length = -1)
        {
            int size = payload == null ? 0 : payload.Length;
            byte[] reply = new byte[8 + (size > 0 ? size + 2 : 0)];
            reply[0] = (byte)cmd;
            reply[1] = (byte)status;
            ByteConverter.WriteUInt16((ushort)(length >= 0 ? length : size), reply, 2);
            ByteConverter.WriteUInt16((ushort)addr, reply, 4);
            ByteConverter.WriteUInt16((ushort)error, reply, 6);
            if (size > 0)
            {
                payload.CopyTo(reply, 8);
                ByteConverter.WriteUInt16(ByteConverter.Crc16(payload, 0, size), reply, 8 + size);
            }
            Send(reply);
        }

        private void WriteImage(int offset, byte[] data)
        {
            if (image == null || offset == 0)
            {
                image = new byte[ImageSize];
            }
            Array.Copy(data, 0, image, offset, Math.Min(data.Length, Math.Max(0, ImageSize - offset)));
        }

        /// <summary>
        /// Runs the written image when it is one of this programmer's (63, 1, 67) and names a
        /// version.
        /// </summary>
        private void Run()
        {
            if (image[0] == 63 && image[1] == 1 && image[2] == ProductCode)
            {
                upgrade = new string[] { EntryVersion(), image[3] + "." + image[4].ToString("D2") };
            }
            image = null;
        }

        private string Version()
        {
            return upgrade != null && upgrade[0] == EntryVersion() ? upgrade[1] : EntryVersion();
        }

        private string EntryVersion()
        {
            object version;
            Entry.State.TryGetValue("version", out version);
            return version == null ? "1.03" : Convert.ToString(version, CultureInfo.InvariantCulture);
        }
    }
}
