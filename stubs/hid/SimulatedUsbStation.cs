// Stand-in, not part of the product: the USB station (USB product id 328) behind
// stubs/hid/NativeMethods.cs. It answers the Packet protocol of
// 001_App/src/App/Server/Faults/HidStation.cs (framing and events as in SimulatedUsbKey.cs) and
// relays SmartPackets to the simulated key put on it (stubs/hid/SimulatedKey.cs).
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using App.Credentials;

namespace Stubs.Hid
{
    /// <summary>
    /// State: "version" its firmware (a whole number, default 10), "key" the key on it (fields as
    /// in SimulatedKey; absent, null or false: none); the entry's "serial" is its serial (8 hex
    /// digits; missing or 00000000 is an invalid serial). Requests: 3 its id [product 0x48]
    /// [version][0][0][serial 4]; 4 write the serial [4 bytes], kept until it is unplugged; 7 a
    /// firmware chunk (Param1 offset, Param2 total length); 8 restart, running a whole written
    /// image from then on, at the version in the image's name ("HIDStation10" is 10), until
    /// "version" is edited. A key put on or taken off is an event with Status = 1 or 0.
    /// </summary>
    internal class SimulatedUsbStation : SimulatedUsbKey
    {
        private uint? serial;
        private byte[] image;
        private int imageFilled;
        private int[] upgrade;
        private string keyOn;

        protected override SimulatedKey Key()
        {
            object value;
            Entry.State.TryGetValue("key", out value);
            return SimulatedKey.On(value);
        }

        /// <summary>
        /// Reports a key taken off or put on (another key in its place is both).
        /// </summary>
        protected override void Update()
        {
            SimulatedKey key = Key();
            string on = key == null ? "" : key.Id.ToSerialString('K');
            if (keyOn != null && keyOn != on)
            {
                if (keyOn != "")
                {
                    Raise(new Packet(64, 0));
                }
                if (on != "")
                {
                    Raise(new Packet(64, 1));
                }
            }
            keyOn = on;
        }

        protected override Packet Handle(Packet req)
        {
            Packet reply = new Packet(32, 0);
            switch (req.Type)
            {
                case 3:
                    uint s = Serial();
                    reply.Payload = new byte[] { 328 & 0xFF, (byte)Version(), 0, 0, (byte)(s >> 24), (byte)(s >> 16), (byte)(s >> 8), (byte)s };
                    break;
                case 4:
                    if (req.Payload.Length != 4)
                    {
                        throw new Refusal(0, "a serial is 4 bytes");
                    }
                    serial = (uint)(req.Payload[0] << 24 | req.Payload[1] << 16 | req.Payload[2] << 8 | req.Payload[3]);
                    break;
                case 7:
                    if (req.Param1 == 0)
                    {
                        image = new byte[req.Param2];
                        imageFilled = 0;
                    }
                    if (image == null || req.Param1 != imageFilled || req.Param2 != image.Length || imageFilled + req.Payload.Length > image.Length)
                    {
                        throw new Refusal(0, "firmware chunk out of order");
                    }
                    req.Payload.CopyTo(image, imageFilled);
                    imageFilled += req.Payload.Length;
                    break;
                case 8:
                    if (image != null && imageFilled == image.Length)
                    {
                        Match name = Regex.Match(Encoding.ASCII.GetString(image), @"HIDStation(\d+)");
                        if (!name.Success)
                        {
                            throw new Refusal(0, "not a USB station image");
                        }
                        upgrade = new[] { StateVersion(), int.Parse(name.Groups[1].Value) };
                    }
                    image = null;
                    break;
                default:
                    return base.Handle(req);
            }
            return reply;
        }

        private int StateVersion()
        {
            return Entry.State.ContainsKey("version") ? Convert.ToInt32(Entry.State["version"]) : 10;
        }

        private int Version()
        {
            return upgrade != null && upgrade[0] == StateVersion() ? upgrade[1] : StateVersion();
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
