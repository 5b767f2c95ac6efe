using System.IO;
using App.Credentials;
using App.Server.Faults;

namespace NordeVel.KeyApi
{
    /// <summary>
    /// The RFID card reader seen as a USB drive (old firmware): its key file and the firmware
    /// written to it, as for the USB station.
    /// </summary>
    internal static class RfidReaderStation
    {
        public static DeviceId ReadRfidKey(string drivePath)
        {
            return UsbStation.ReadKey(drivePath);
        }

        /// <summary>
        /// Writes the bundled reader firmware to the drive; the reader then restarts as a HID
        /// reader (355).
        /// </summary>
        public static void WriteRfidFirmware(string drivePath)
        {
            ByteConverter.WriteAllBytes(Path.Combine(drivePath, UsbStation.FirmwareFile), Nordevel.Properties.Resources.RfidReaderFirmware);
        }
    }
}
