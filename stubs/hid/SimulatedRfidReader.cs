// Stand-in, not part of the product: the RFID card reader (PID 355) behind
// stubs/hid/NativeMethods.cs, answering the commands of 001_App's RfidReader.
using System;
using System.Globalization;

namespace Stubs.Hid
{
    /// <summary>
    /// Answers getInfo with its id (product code 0x63, the entry's "version" major.minor, default
    /// 1.00, and its "serial", 8 hex digits), setSerial by taking the new serial until it is
    /// unplugged, and readBlock with an empty block (no card reads held).
    /// </summary>
    internal class SimulatedRfidReader : SimulatedDevice
    {
        private uint? serial;

        protected override void OnReport(byte[] report)
        {
            switch (report[0])
            {
                case 1:
                    string[] version = ((Entry.State.ContainsKey("version") ? Convert.ToString(Entry.State["version"], CultureInfo.InvariantCulture) : null) ?? "1.00").Split('.');
                    uint s = Serial();
                    Send(new byte[] { 1, 0, 355 & 0xFF, byte.Parse(version[0]), byte.Parse(version[1]), 0, (byte)(s >> 24), (byte)(s >> 16), (byte)(s >> 8), (byte)s });
                    break;
                case 2:
                    serial = (uint)(report[1] << 24 | report[2] << 16 | report[3] << 8 | report[4]);
                    Send(new byte[] { 2, 0 });
                    break;
                case 3:
                    Send(new byte[] { 3, 0, 0 });
                    break;
                default:
                    Send(new byte[] { report[0], 1 });
                    break;
            }
        }

        private uint Serial()
        {
            uint s;
            if (serial == null)
            {
                uint.TryParse(Entry.Serial, NumberStyles.HexNumber, null, out s);
                serial = s;
            }
            return serial.Value;
        }
    }
}
