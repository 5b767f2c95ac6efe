using App.Credentials;

namespace NordeVel.KeyApi
{
    /// <summary>
    /// Status log of a register-level key, read through the communicator's memory transport.
    /// </summary>
    public class StatusLogger
    {
        private IFrameTransport device;

        public StatusLogger(IFrameTransport device)
        {
            this.device = device;
        }
    }
}
