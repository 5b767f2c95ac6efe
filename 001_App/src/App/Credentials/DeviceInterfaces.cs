namespace App.Credentials
{
    /// <summary>
    /// Memory area of a key, sent as one byte.
    /// </summary>
    public enum ConfigOption : byte
    {
    }

    /// <summary>
    /// The packet transport a KeyClient sends SmartPackets through.
    /// </summary>
    public interface IDeviceCallbacks
    {
        void SetValidator(ResponseValidator validator);
        CancelCallback GetStep();
        Packet SendCommand(Packet request, int attempts = -1);
    }

    public interface IFrameTransport
    {
        byte[] ReadEndpoint(ConfigOption area, int offset, int length);
        void WriteEndpoint(ConfigOption area, int offset, byte[] data, ProgressCallback progress = null);
    }

    public interface IDeviceIdProvider
    {
        DeviceId GetVersion();
    }

    /// <summary>
    /// Sends one command to a lock in front of the device and returns its reply.
    /// </summary>
    public interface ILockSession
    {
        DeviceFrame SendCommandShort(int command, int status, int address, byte[] payload = null, int timeout = -1);
    }
}
