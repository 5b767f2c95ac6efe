using System;
using App.Credentials;
using Codec;

namespace App.Server.Faults
{
    /// <summary>
    /// Handles the RFID card reader (PID 355) while it is plugged in.
    /// </summary>
    internal class CardReaderSetup
    {
        private Nordevel.WorkerContext context;

        public CardReaderSetup(Nordevel.WorkerContext context)
        {
            this.context = context;
        }

        public void Install(DeviceLink link)
        {
            throw new NotImplementedException("Stations seen as USB drives, drive transfer, and the RFID card reader");
        }
    }
}
