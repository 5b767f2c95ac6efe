using App.Credentials;
using NordeVel.KeyApi;

namespace App.Server.Faults
{
    public interface IFrameSource : IFrameTransport, IDeviceIdProvider
    {
        void Disconnect();
        string GetName();
        /// <summary>
        /// The key on the device, or null; force asks again instead of using what is known.
        /// </summary>
        DeviceId GetKeyId(bool force = false);
        DeviceId WaitForKey(int timeout);
        void Poll();
        bool WaitForKeyRemoval(int timeout);
        /// <summary>
        /// Defaults: timeout -1, mask LockFlags.None, interval 250.
        /// </summary>
        void Configure(LockFlags flags, int timeout = -1, LockFlags mask = LockFlags.None, int interval = 250);
        void SetEnabled(bool enabled);
        bool IsKeyWired();
        bool ReconnectsAfterFirmware();
        KeyClient CreateKeyClient(DeviceId id);
        KeyDeviceRegisters CreateKeyRegisters(DeviceId id);
    }

    public interface IFrameSink : IDeviceIdProvider
    {
        /// <summary>
        /// Sends one command and returns the reply; a reply shorter than minLength is an error.
        /// </summary>
        DeviceFrame SendCommand(int command, int status, int address, byte[] payload = null, int minLength = 0, int timeout = -1);
    }
}
