namespace Nordevel
{
    /// <summary>
    /// A snapshot of the user's settings, handed to the worker by getSettingsFromUI.
    /// </summary>
    public class SettingsFromUI
    {
        /// <summary>
        /// The management server; only an https URL is used.
        /// </summary>
        public string ServerURL = "";
        public string ServerAccount = "";
        /// <summary>
        /// The communicator ID used for devices that are not USB keys.
        /// </summary>
        public string NordeVel2CommID = "";
        /// <summary>
        /// The communicator ID used for USB keys.
        /// </summary>
        public string USBKeyCommID = "";
        /// <summary>
        /// An issue code tried once before the user is asked for one.
        /// </summary>
        public string issuePassword = "";
        /// <summary>
        /// Type letter and 8 hex digits of the station being upgraded, or "".
        /// </summary>
        public string StationIDBeingUpdated = "";
        public bool useUSBKeyForLockProgramming;
        public bool reverseRFIDBytes;
        /// <summary>
        /// One-shot: read the syslog of the next key.
        /// </summary>
        public bool captureKeySyslog;
        /// <summary>
        /// One-shot: update the Bluetooth radio firmware of the next key.
        /// </summary>
        public bool forceBluetoothRadioFirmwareUpdate;
    }
}
