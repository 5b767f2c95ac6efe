using System;
using App.Credentials;
using Codec;

namespace NordeVel.KeyApi
{
    /// <summary>
    /// The RFID card reader (PID 355) on its USB link.
    /// </summary>
    internal class RfidReader
    {
        private const string Issue = "Stations seen as USB drives, drive transfer, and the RFID card reader";

        private DeviceLink link;
        private CancelCallback waiter;

        public RfidReader(DeviceLink link, CancelCallback waiter)
        {
            this.link = link;
            this.waiter = waiter;
        }

        public void Transmit(byte[] serial)
        {
            throw new NotImplementedException(Issue);
        }

        public void ReadBlock(int count)
        {
            throw new NotImplementedException(Issue);
        }
    }
}
