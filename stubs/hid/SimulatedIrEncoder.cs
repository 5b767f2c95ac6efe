// Stand-in, not part of the product: the simulated IR encoder (USB product id 324) behind
// stubs/hid/NativeMethods.cs. It answers the two framings that
// 001_App/src/App/Server/Faults/IrEncoderDevice.cs speaks, and relays SmartPackets to the key in
// front of it (stubs/hid/SimulatedKey.cs).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using App.Credentials;

namespace Stubs.Hid
{
    /// <summary>
    /// A request whose bytes 6..7 are the CRC of bytes 0..5 is a frame: [cmd][status][len u16]
    /// [addr u16][CRC], then len payload bytes and their CRC (none for cmd 17, whose len is a read
    /// size). The reply echoes cmd, status and addr, with the result in bytes 6..7 (0 ok, 8 no key,
    /// 15 no answer). Any other request is a small transfer [area][addr u16][len][0][0]; the
    /// encoder answers only the key id read (area 1, address 0, 8 bytes) with [request 0..3][0]
    /// [status][id], status 15 when no key is there. Written firmware (cmd 6) is run from the next
    /// other command on; its version is read from the image's name ("FlashDrive0309" is 3.09).
    /// </summary>
    internal class SimulatedIrEncoder : SimulatedDevice
    {
        private const int ProductCode = 324 & 0xFF;

        private byte[] frame;
        private int filled;
        private byte[] image;
        private string[] upgrade;

        protected override void OnReport(byte[] report)
        {
            if (frame == null)
            {
                if (ByteConverter.Crc16(report, 0, 6) != ByteConverter.ToUInt16(report, 6))
                {
                    Small(report);
                    return;
                }
                int length = ByteConverter.ToUInt16(report, 2);
                frame = new byte[report[0] == 17 || length == 0 ? 8 : 10 + length];
                filled = 0;
            }
            int n = Math.Min(report.Length, frame.Length - filled);
            Array.Copy(report, 0, frame, filled, n);
            filled += n;
            if (filled == frame.Length)
            {
                byte[] request = frame;
                frame = null;
                Framed(request);
            }
        }

        private void Small(byte[] request)
        {
            SimulatedKey key = SimulatedKey.On(Value("key"));
            bool idRead = request[0] == 1 && ByteConverter.ToUInt16(request, 1) == 0 && request[3] == 8;
            byte[] reply = new byte[6 + (idRead && key != null ? 8 : 0)];
            Array.Copy(request, reply, 4);
            reply[5] = (byte)(!idRead ? 9 : key == null ? 15 : 0);
            if (reply.Length > 6)
            {
                key.Id.GetBytes().CopyTo(reply, 6);
            }
            Send(reply);
        }

        private void Framed(byte[] request)
        {
            int cmd = request[0];
            int status = request[1];
            int addr = ByteConverter.ToUInt16(request, 4);
            byte[] payload = request.Length > 8 ? ByteConverter.Slice(request, 8, request.Length - 2) : new byte[0];
            if (request.Length > 8 && ByteConverter.Crc16(request, 8, -1) != 0)
            {
                Console.Error.WriteLine("IR encoder: frame with a bad payload CRC dropped");
                return;
            }
            if (cmd == 6)
            {
                WriteImage(status << 16 | addr, payload);
                Reply(request, addr, 0, null);
                return;
            }
            if (image != null)
            {
                Reboot();
            }
            if (cmd == 1)
            {
                byte[] id = new byte[12];
                string[] version = Version().Split('.');
                uint serial;
                uint.TryParse(Entry.Serial, NumberStyles.HexNumber, null, out serial);
                new byte[] { ProductCode, byte.Parse(version[0]), byte.Parse(version[1]), 0, (byte)(serial >> 24), (byte)(serial >> 16), (byte)(serial >> 8), (byte)serial }.CopyTo(id, 4);
                Reply(request, addr, 0, id);
                return;
            }
            if (cmd == 16 && status == 0xD5)
            {
                SimulatedKey key = SimulatedKey.On(Value("key"));
                if (key == null)
                {
                    Reply(request, addr, 8, null);
                    return;
                }
                Packet smart = new Packet(85, 0);
                smart.Sequence = ByteConverter.ToUInt16(payload, 0);
                smart.SmartSequence = (ushort)addr;
                smart.Payload = payload;
                Packet answer = key.Answer(smart);
                Reply(request, addr, 0, answer.Payload);
                return;
            }
            if (cmd == 16 && status == 0xD0 && payload.Length >= 8)
            {
                // A raw key firmware write: [offset u32][total u32][bytes].
                SimulatedKey key = SimulatedKey.On(Value("key"));
                Packet raw = new Packet(80, 0);
                raw.Param1 = ByteConverter.ToUInt32(payload, 0);
                raw.Param2 = ByteConverter.ToUInt32(payload, 4);
                raw.Payload = ByteConverter.Slice(payload, 8, payload.Length);
                Reply(request, addr, key == null ? 8 : key.Answer(raw).Type == 32 ? 0 : 9, null);
                return;
            }
            // Memory transfers get no answer from the key.
            Reply(request, addr, 15, null);
        }

        private void Reply(byte[] request, int addr, int result, byte[] payload)
        {
            int length = payload == null ? 0 : payload.Length;
            byte[] reply = new byte[8 + (length > 0 ? length + 2 : 0)];
            reply[0] = request[0];
            reply[1] = request[1];
            ByteConverter.WriteUInt16((ushort)length, reply, 2);
            ByteConverter.WriteUInt16((ushort)addr, reply, 4);
            ByteConverter.WriteUInt16((ushort)result, reply, 6);
            if (length > 0)
            {
                payload.CopyTo(reply, 8);
                ByteConverter.WriteUInt16(ByteConverter.Crc16(payload, 0, length), reply, 8 + length);
            }
            Send(reply);
        }

        private void WriteImage(int offset, byte[] data)
        {
            if (image == null || offset == 0)
            {
                image = new byte[0];
            }
            if (image.Length < offset + data.Length)
            {
                Array.Resize(ref image, offset + data.Length);
            }
            data.CopyTo(image, offset);
        }

        /// <summary>
        /// Runs the written image, when it names a version; the encoder keeps it until the
        /// entry's version is edited.
        /// </summary>
        private void Reboot()
        {
            Match name = Regex.Match(Encoding.ASCII.GetString(image), @"FlashDrive(\d\d)(\d\d)");
            if (name.Success)
            {
                upgrade = new string[] { EntryVersion(), int.Parse(name.Groups[1].Value) + "." + name.Groups[2].Value };
            }
            image = null;
        }

        private string Version()
        {
            return upgrade != null && upgrade[0] == EntryVersion() ? upgrade[1] : EntryVersion();
        }

        private string EntryVersion()
        {
            object version = Value("version");
            return version == null ? "3.09" : Convert.ToString(version, CultureInfo.InvariantCulture);
        }

        private object Value(string name)
        {
            object value;
            Entry.State.TryGetValue(name, out value);
            return value;
        }
    }
}
