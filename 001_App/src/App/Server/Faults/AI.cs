using App.Credentials;
using NordeVel.KeyApi;

namespace App.Server.Faults
{
    public interface IFrameSource : IFrameTransport, IDeviceIdProvider
    {
        void Reset();
        string ReadName();
        /// <summary>
        /// The key on the device, or null; force asks again instead of using what is known.
        /// </summary>
        DeviceId Fetch(bool force = false);
        DeviceId Fetch(int timeout);
        void Close();
        bool Validate(int timeout);
        /// <summary>
        /// Defaults: timeout -1, mask LockFlags.A, interval 250.
        /// </summary>
        void Configure(LockFlags flags, int timeout = -1, LockFlags mask = LockFlags.None, int interval = 250);
        void SetEnabled(bool enabled);
        bool IsOpen();
        bool TryComplete();
        KeyClient Process(DeviceId id);
        KeyDeviceRegisters Evaluate(DeviceId id);
    }

    public interface IFrameSink : IDeviceIdProvider
    {
        /// <summary>
        /// Sends one command and returns the reply; a reply shorter than minLength is an error.
        /// </summary>
        DeviceFrame Encode(int command, int status, int address, byte[] payload = null, int minLength = 0, int timeout = -1);
    }
}
