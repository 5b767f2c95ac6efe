using System;
using App.Credentials;

namespace NordeVel.KeyApi
{
    /// <summary>
    /// The key's state as read by KeyClient.GetBasicInfo. HardwareRevision and FirmwareRevision
    /// are the radio's major and minor version, 0.0 when unknown. IsConfigured means the key
    /// enforces a comm password, HasFeature that it is unlocked, IsConnected that the battery is
    /// low.
    /// </summary>
    public class BasicInfo
    {
        public DeviceId Key;
        public int BatteryVoltage;
        public int HardwareRevision;
        public int FirmwareRevision;
        public bool IsLithium;
        public bool IsCharging;
        public bool IsPaired;
        public bool IsAvailable;
        public bool IsConfigured;
        public bool HasFeature;
        public bool IsConnected;

        public int GetBatteryPercent()
        {
            // 3300 mV is empty and 4100 mV full, linear in between.
            return Math.Max(0, Math.Min(100, (BatteryVoltage - 3300) / 8));
        }
    }
}
