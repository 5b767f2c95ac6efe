// Stand-in, not part of the product: the simulated web station 2 (USB product id 343) behind
// stubs/hid/NativeMethods.cs. It answers the command protocol that
// 001_App/src/App/Server/Faults/DeviceSession.cs speaks (commands laid out by
// Codec.WebStationCommand).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using App.Credentials;

namespace Stubs.Hid
{
    /// <summary>
    /// The web station 2. A command comes in 64-byte reports: service id, sequence, data length
    /// and CRC of the data (16 bits each), then the data; the bytes after it in the last report
    /// are ignored. Each report but the last is answered "ack" (1); the last one "done" (2) with
    /// the reply length, the CRC of the reply payload and the payload, in as many reports as it
    /// needs; "retry" (3) while busy, "resend" (4) when the data's CRC is wrong, 5 when the
    /// command fails. What it does goes to its system log (read by service 5). Flashed firmware
    /// is kept for the rest of the process unless the entry's version is edited.
    /// </summary>
    internal class SimulatedWebStation2 : SimulatedDevice
    {
        private const int ProductCode = 343 & 0xFF;
        private const int LogChunk = 200;

        /// <summary>
        /// Flashed firmware by device path: the entry's version when it was written, the new one.
        /// </summary>
        private static readonly Dictionary<string, string[]> Flashed = new Dictionary<string, string[]>();

        private readonly List<string> log = new List<string>();
        private readonly Dictionary<ushort, byte[]> config = new Dictionary<ushort, byte[]>();
        private readonly MemoryStream command = new MemoryStream();
        private MemoryStream image;
        private byte[] logText;
        private int logRead;
        private int retried;

        protected override void OnReport(byte[] report)
        {
            if (log.Count == 0)
            {
                log.Add("boot: web station 2 " + Serial().ToString("X8") + ", firmware " + Version());
            }
            command.Write(report, 0, report.Length);
            int length = 8 + ByteConverter.ToUInt16(command.GetBuffer(), 4);
            if (command.Length < length)
            {
                Send(new byte[] { 1 });
                return;
            }
            byte[] cmd = command.GetBuffer();
            command.SetLength(0);
            ushort service = ByteConverter.ToUInt16(cmd, 0);
            ushort seq = ByteConverter.ToUInt16(cmd, 2);
            byte[] data = new byte[length - 8];
            Array.Copy(cmd, 8, data, 0, data.Length);

            object busyField = Field("busy");
            int busy = busyField is bool ? ((bool)busyField ? int.MaxValue : 0) : Convert.ToInt32(busyField ?? 0);
            if (retried < busy)
            {
                retried++;
                Send(new byte[] { 3 });
                return;
            }
            retried = 0;
            if (data.Length > 0 && ByteConverter.Crc16(data, 0, -1) != ByteConverter.ToUInt16(cmd, 6))
            {
                log.Add("command " + service + ": bad data CRC, asked to resend");
                Send(new byte[] { 4 });
                return;
            }
            byte[] payload = Execute(service, seq, data);
            if (payload == null)
            {
                Send(new byte[] { 5 });
                return;
            }
            byte[] reply = new byte[5 + payload.Length];
            reply[0] = 2;
            ByteConverter.WriteUInt16((ushort)payload.Length, reply, 1);
            ByteConverter.WriteUInt16(ByteConverter.Crc16(payload, 0, -1), reply, 3);
            payload.CopyTo(reply, 5);
            if (payload.Length > 0 && Convert.ToBoolean(Field("noisy") ?? false))
            {
                reply[5] ^= 0x55;
            }
            Send(reply);
        }

        /// <summary>
        /// Runs one command; the reply payload, or null when it fails.
        /// </summary>
        private byte[] Execute(ushort service, ushort seq, byte[] data)
        {
            switch (service)
            {
                case 1: // getInfo: the 8-byte id
                    string[] version = Version().Split('.');
                    uint serial = Serial();
                    return new byte[] { ProductCode, byte.Parse(version[0]), byte.Parse(version[1]), 0, (byte)(serial >> 24), (byte)(serial >> 16), (byte)(serial >> 8), (byte)serial };
                case 2: // sendFirmware: chunk seq of 4096 bytes, in order; one sent again is written again
                    if (seq == 0)
                    {
                        image = new MemoryStream();
                    }
                    if (image == null || seq * 4096L > image.Length)
                    {
                        log.Add("firmware chunk " + seq + " out of order");
                        return null;
                    }
                    image.SetLength(seq * 4096L);
                    image.Write(data, 0, data.Length);
                    return new byte[0];
                case 3: // verifyFirmware: the CRC of the whole image
                    return Flash(data) ? new byte[0] : null;
                case 4: // softReset
                    log.Add("soft reset: " + config.Count + " configuration settings in use");
                    return new byte[0];
                case 5: // readSyslog: sequence 0 starts at the beginning of the log
                    if (seq == 0)
                    {
                        logText = Encoding.UTF8.GetBytes(string.Join("\n", log) + "\n");
                        logRead = 0;
                    }
                    int n = logText == null ? 0 : Math.Min(LogChunk, logText.Length - logRead);
                    byte[] chunk = new byte[n];
                    if (n > 0)
                    {
                        Array.Copy(logText, logRead, chunk, 0, n);
                    }
                    logRead += n;
                    return chunk;
                default: // a configuration setting
                    config[service] = data;
                    log.Add("configuration " + service + "." + seq + ": " + Encoding.UTF8.GetString(data));
                    return new byte[0];
            }
        }

        /// <summary>
        /// The image must be whole (its CRC) and start with "WEBSTA2-FIRMWARE major.minor\n", as the
        /// server stand-in makes it; the station then runs that version.
        /// </summary>
        private bool Flash(byte[] data)
        {
            byte[] bytes = image == null ? new byte[0] : image.ToArray();
            Match head = Regex.Match(Encoding.ASCII.GetString(bytes, 0, Math.Min(64, bytes.Length)), @"^WEBSTA2-FIRMWARE (\d+\.\d+)\n");
            if (data.Length < 2 || ByteConverter.Crc16(bytes, 0, -1) != ByteConverter.ToUInt16(data, 0) || !head.Success)
            {
                log.Add("firmware image of " + bytes.Length + " bytes refused");
                return false;
            }
            log.Add("firmware " + Version() + " -> " + head.Groups[1].Value + ", " + bytes.Length + " bytes; restarting");
            lock (Flashed)
            {
                Flashed[Entry.Path] = new string[] { Convert.ToString(Field("version") ?? "2.14", CultureInfo.InvariantCulture), head.Groups[1].Value };
            }
            image = null;
            return true;
        }

        private string Version()
        {
            string version = Convert.ToString(Field("version") ?? "2.14", CultureInfo.InvariantCulture);
            lock (Flashed)
            {
                string[] flashed;
                return Flashed.TryGetValue(Entry.Path, out flashed) && flashed[0] == version ? flashed[1] : version;
            }
        }

        private uint Serial()
        {
            uint serial;
            uint.TryParse(Entry.Serial, NumberStyles.HexNumber, null, out serial);
            return serial;
        }

        private object Field(string name)
        {
            object value;
            Entry.State.TryGetValue(name, out value);
            return value;
        }
    }
}
