using System;
using App.Credentials;

namespace NordeVel.KeyApi
{
    /// <summary>
    /// The RFID card reader seen as a USB drive (old firmware): its key file and the firmware
    /// written to it.
    /// </summary>
    internal static class RfidReaderStation
    {
        public static DeviceId ReadRfidKey(string drivePath)
        {
            throw new NotImplementedException("Stations seen as USB drives, drive transfer, and the RFID card reader");
        }

        public static void WriteRfidFirmware(string drivePath)
        {
            throw new NotImplementedException("Stations seen as USB drives, drive transfer, and the RFID card reader");
        }
    }
}
