using System;

namespace App.Credentials
{
    /// <summary>
    /// The 8-byte id a device, key or lock reports: [0] product code, [1] firmware major, [2]
    /// firmware minor, [3] feature bits, [4..7] serial. A communicator's product code is the low
    /// byte of its USB product id (the lock programmer, 0x143, reports 67). An id whose bytes are
    /// all 0x00 or all 0xFF is blank and not valid.
    /// </summary>
    public class DeviceId
    {
        private const int UpdatableRadio = 0x01;
        private const int OldRadioC = 0x02;
        private const int OldRadioD = 0x04;
        private const int KeyProgramming = 0x10;
        private const int LockProgramming = 0x20;

        private readonly byte[] raw = new byte[8];

        public readonly int ProductId;
        public readonly int FirmwareMajor;
        public readonly int FirmwareMinor;

        public DeviceId(byte[] data, int offset)
        {
            Array.Copy(data, offset, raw, 0, raw.Length);
            ProductId = raw[0];
            FirmwareMajor = raw[1];
            FirmwareMinor = raw[2];
        }

        /// <summary>
        /// Station firmware is counted in whole versions, so this is the major number.
        /// </summary>
        public int FirmwareVersion { get { return FirmwareMajor; } }
        public string ProductName { get { return ProductId.ToString(); } }

        /// <summary>
        /// The type letter followed by the 8 hex digits of the serial: 'K' gives "K0A1B2C3D".
        /// </summary>
        public string ToSerialString(char typeLetter)
        {
            return typeLetter + ByteConverter.ToHex(GetSerialBytes(), false);
        }

        /// <summary>
        /// Firmware as major.minor with two minor digits, e.g. "3.09".
        /// </summary>
        public string GetVersionString()
        {
            return FirmwareMajor + "." + FirmwareMinor.ToString("D2");
        }

        /// <summary>
        /// Below zero when the firmware is older than major.minor, zero when equal.
        /// </summary>
        public int CompareFirmware(int major, int minor)
        {
            return FirmwareMajor != major ? FirmwareMajor.CompareTo(major) : FirmwareMinor.CompareTo(minor);
        }

        public byte[] GetBytes()
        {
            return (byte[])raw.Clone();
        }

        /// <summary>
        /// The 4-byte serial.
        /// </summary>
        public byte[] GetSerialBytes()
        {
            return ByteConverter.Slice(raw, 4, 8);
        }

        /// <summary>
        /// The serial as one number, most significant byte first; 0 for a key with no serial.
        /// </summary>
        public uint GetSerialNumber()
        {
            return (uint)(raw[4] << 24 | raw[5] << 16 | raw[6] << 8 | raw[7]);
        }

        /// <summary>
        /// The product code, read as the lock type.
        /// </summary>
        public int GetLockType()
        {
            return ProductId;
        }

        public bool IsBlank()
        {
            bool zeros = true;
            bool ones = true;
            foreach (byte b in raw)
            {
                zeros &= b == 0x00;
                ones &= b == 0xFF;
            }
            return zeros || ones;
        }

        public bool IsValid()
        {
            return !IsBlank();
        }

        public bool IsUsbKey() { return ProductId == (369 & 0xFF); }
        public bool IsUsbKeyFinal() { return ProductId == (372 & 0xFF); }
        public bool IsNordeVel2() { return ProductId == (343 & 0xFF); }

        /// <summary>
        /// Keys whose radio firmware the server can update.
        /// </summary>
        public bool HasUpdatableRadio() { return (raw[3] & UpdatableRadio) != 0; }
        /// <summary>
        /// Keys with the old radio module; HasOldRadioC() needs key firmware 11, HasOldRadioD() key
        /// firmware 6.
        /// </summary>
        public bool HasOldRadioC() { return (raw[3] & OldRadioC) != 0; }
        public bool HasOldRadioD() { return (raw[3] & OldRadioD) != 0; }
        public bool SupportsKeyProgramming() { return (raw[3] & KeyProgramming) != 0; }
        public bool SupportsLockProgramming() { return (raw[3] & LockProgramming) != 0; }
    }
}
