using System.IO;
using App.Credentials;
using Codec;

namespace App.Server.Faults
{
    /// <summary>
    /// The station as a USB drive (old firmware): its key file and the firmware written to it.
    /// </summary>
    public static partial class UsbStation
    {
        /// <summary>
        /// The file a station seen as a drive takes its new firmware from.
        /// </summary>
        internal const string FirmwareFile = "FIRMWARE.BIN";

        /// <summary>
        /// The station id in the key file (.KST) on the drive.
        /// </summary>
        public static DeviceId ReadKey(string drivePath)
        {
            string[] files = Directory.GetFiles(drivePath, "*.KST");
            if (files.Length == 0)
            {
                throw new FileNotFoundException("no key file on " + drivePath);
            }
            KstFileInfo kst = new KstFileInfo();
            kst.RawHeader = ByteConverter.ReadAllBytes(files[0]);
            return new DeviceId(ByteConverter.FromHex(kst.StationId), 0);
        }

        /// <summary>
        /// Writes the bundled USB station firmware to the drive; the station then restarts as a
        /// HID station (328).
        /// </summary>
        public static void WriteFirmware(string drivePath)
        {
            ByteConverter.WriteAllBytes(Path.Combine(drivePath, FirmwareFile), Nordevel.Properties.Resources.HIDStation10);
        }
    }
}
