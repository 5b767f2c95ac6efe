using System;
using App.Credentials;
using Codec;
using NordeVel.KeyApi;

namespace App.Server.Faults
{
    /// <summary>
    /// USB-C key (PID 372): the key is itself the USB device, on a cable. It re-enumerates after a
    /// firmware write, so TryComplete is true and Reconnect finds it again.
    /// </summary>
    public partial class UsbSmartKey : IFrameSource
    {
        private const string Issue = "USB station, USB-C key and legacy USB key: their drivers, stand-ins and key loops";

        private DeviceLink link;
        private CancelCallback waiter;

        public UsbSmartKey(DeviceLink link, CancelCallback waiter)
        {
            this.link = link;
            this.waiter = waiter;
        }

        public DeviceId GetVersion()
        {
            throw new NotImplementedException(Issue);
        }

        public void Reset()
        {
            throw new NotImplementedException(Issue);
        }

        public string ReadName()
        {
            throw new NotImplementedException(Issue);
        }

        public DeviceId Fetch(bool force = false)
        {
            throw new NotImplementedException(Issue);
        }

        public DeviceId Fetch(int index)
        {
            throw new NotImplementedException(Issue);
        }

        public void Close()
        {
            throw new NotImplementedException(Issue);
        }

        public bool Validate(int value)
        {
            throw new NotImplementedException(Issue);
        }

        public void Configure(LockFlags flags, int timeout = -1, LockFlags mask = LockFlags.A, int interval = 250)
        {
            throw new NotImplementedException(Issue);
        }

        public void SetEnabled(bool enabled)
        {
            throw new NotImplementedException(Issue);
        }

        public bool IsOpen()
        {
            return true;
        }

        public bool TryComplete()
        {
            return true;
        }

        public KeyClient Process(DeviceId id)
        {
            throw new NotImplementedException(Issue);
        }

        public KeyDeviceRegisters Evaluate(DeviceId id)
        {
            throw new NotImplementedException(Issue);
        }

        public byte[] ReadEndpoint(ConfigOption area, int offset, int length)
        {
            throw new NotImplementedException(Issue);
        }

        public void WriteEndpoint(ConfigOption area, int offset, byte[] data, ProgressCallback progress = null)
        {
            throw new NotImplementedException(Issue);
        }

        public bool Reconnect()
        {
            throw new NotImplementedException(Issue);
        }

        public void PollFor(int timeout)
        {
            throw new NotImplementedException(Issue);
        }

        public RealtimeLockEvent WaitForLockEvent(int timeout)
        {
            throw new NotImplementedException(Issue);
        }
    }
}
