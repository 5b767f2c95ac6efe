namespace Nordevel.Properties
{
    using System.Configuration;

    /// <summary>
    /// The settings that last from one run to the next, kept per user. Save() writes them.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized serializes each single access from the UI and worker threads. Reading or
        /// writing several fields as one set still needs MainForm's settingsLock.
        /// </summary>
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string ServerURL
        {
            // Before anything is saved, the string settings read as "" and the bool ones as False,
            // from their DefaultSettingValue.
            get { return (string)this["ServerURL"]; }
            set { this["ServerURL"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string ServerAccount
        {
            get { return (string)this["ServerAccount"]; }
            set { this["ServerAccount"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string NordeVel2CommID
        {
            get { return (string)this["NordeVel2CommID"]; }
            set { this["NordeVel2CommID"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string USBKeyCommID
        {
            get { return (string)this["USBKeyCommID"]; }
            set { this["USBKeyCommID"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string issuePassword
        {
            get { return (string)this["issuePassword"]; }
            set { this["issuePassword"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool reverseRFIDBytes
        {
            get { return (bool)this["reverseRFIDBytes"]; }
            set { this["reverseRFIDBytes"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool useUSBKeyForLockProgramming
        {
            get { return (bool)this["useUSBKeyForLockProgramming"]; }
            set { this["useUSBKeyForLockProgramming"] = value; }
        }

        /// <summary>
        /// A server version the user chose to skip, or "".
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string skipUpdate
        {
            // The update prompt's skip box sets this to that prompt's newVersion.
            get { return (string)this["skipUpdate"]; }
            set { this["skipUpdate"] = value; }
        }

        /// <summary>
        /// True when the user chose never to be offered a newer version.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool skipUpdateChkBox
        {
            // The update prompt's never box sets this to true.
            get { return (bool)this["skipUpdateChkBox"]; }
            set { this["skipUpdateChkBox"] = value; }
        }
    }
}
