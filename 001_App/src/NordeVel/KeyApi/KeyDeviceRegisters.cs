using App.Credentials;

namespace NordeVel.KeyApi
{
    /// <summary>
    /// Register access to a key that does not speak SmartPackets (IFrameSource.CreateKeyRegisters).
    /// </summary>
    public class KeyDeviceRegisters
    {
        private StatusLogger log;
        private IFrameTransport transport;

        public KeyDeviceRegisters(StatusLogger log, IFrameTransport transport)
        {
            this.log = log;
            this.transport = transport;
        }
    }
}
