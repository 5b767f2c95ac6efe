using System;
using App.Credentials;

namespace App.Server.Faults
{
    /// <summary>
    /// The USB station's serial check, and the station as a USB drive (old firmware): its key file
    /// and the firmware written to it.
    /// </summary>
    public static partial class UsbStation
    {
        public static bool IsValidSerial(DeviceId id)
        {
            throw new NotImplementedException("USB station, USB-C key and legacy USB key: their drivers, stand-ins and key loops");
        }

        public static DeviceId ReadKey(string drivePath)
        {
            throw new NotImplementedException("Stations seen as USB drives, drive transfer, and the RFID card reader");
        }

        public static void WriteFirmware(string drivePath)
        {
            throw new NotImplementedException("Stations seen as USB drives, drive transfer, and the RFID card reader");
        }
    }
}
