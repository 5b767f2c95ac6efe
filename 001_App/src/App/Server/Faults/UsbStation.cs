using App.Credentials;

namespace App.Server.Faults
{
    /// <summary>
    /// The USB station's serial check, and the station as a USB drive (old firmware): its key file
    /// and the firmware written to it.
    /// </summary>
    public static partial class UsbStation
    {
        /// <summary>
        /// False for a blank serial (all 0x00 or all 0xFF), which a station has after its firmware
        /// was written as a USB drive.
        /// </summary>
        public static bool IsValidSerial(DeviceId id)
        {
            uint serial = id.GetSerialNumber();
            return serial != 0 && serial != 0xFFFFFFFF;
        }
    }
}
