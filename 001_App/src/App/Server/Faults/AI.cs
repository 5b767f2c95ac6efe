using App.Credentials;
using NordeVel.KeyApi;

namespace App.Server.Faults
{
    public interface IFrameSource : IFrameTransport, IDeviceIdProvider
    {
        void Reset();
        string ReadName();
        /// <summary>
        /// Passing true sets force; without it the default is false.
        /// </summary>
        DeviceId Fetch(bool force = false);
        DeviceId Fetch(int index);
        void Close();
        bool Validate(int value);
        /// <summary>
        /// Defaults: timeout -1, mask LockFlags.A, interval 250.
        /// </summary>
        void Configure(LockFlags flags, int timeout = -1, LockFlags mask = LockFlags.A, int interval = 250);
        void SetEnabled(bool enabled);
        bool IsOpen();
        bool TryComplete();
        KeyClient Process(DeviceId id);
        KeyDeviceRegisters Evaluate(DeviceId id);
    }

    public interface IFrameSink : IDeviceIdProvider
    {
        /// <summary>
        /// data, offset and count are optional, with count defaulting to -1.
        /// </summary>
        DeviceFrame Encode(int code, int address, int length, byte[] data = null, int offset = 0, int count = -1);
    }
}
