using System;
using App.Credentials;
using App.Server.Faults;

namespace App.Server
{
    /// <summary>
    /// Registers a battery lock held at the enroller's front reader with the server and brings
    /// its battery statistics, events, clock, secrets and configuration up to date.
    /// </summary>
    class BatteryLockSetup
    {
        private DeviceId lockId;
        private EnrollerDevice io;
        private Nordevel.WorkerContext context;

        public BatteryLockSetup(DeviceId lockId, EnrollerDevice io, Nordevel.WorkerContext context)
        {
            this.lockId = lockId;
            this.io = io;
            this.context = context;
        }

        public void Run()
        {
            throw new NotImplementedException(DesfireTransport.Issue);
        }
    }
}
