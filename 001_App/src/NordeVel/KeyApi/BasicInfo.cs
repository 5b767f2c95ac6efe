using System;
using App.Credentials;

namespace NordeVel.KeyApi
{
    /// <summary>
    /// The key's state as read by KeyClient.GetBasicInfo. The radio version is 0.0 when
    /// unknown.
    /// </summary>
    public class BasicInfo
    {
        public DeviceId Key;
        public int BatteryVoltage;
        public int RadioMajor;
        public int RadioMinor;
        public bool IsLithium;
        public bool IsCharging;
        public bool IsPaired;
        public bool InSession;
        public bool HasCommPassword;
        public bool IsUnlocked;
        public bool IsBatteryLow;

        public int GetBatteryPercent()
        {
            // 3300 mV is empty and 4100 mV full, linear in between.
            return Math.Max(0, Math.Min(100, (BatteryVoltage - 3300) / 8));
        }
    }
}
