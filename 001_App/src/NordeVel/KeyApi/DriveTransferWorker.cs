namespace NordeVel.KeyApi
{
    /// <summary>
    /// Runs the removable-drive scan of StationUpgrader when the user asks for it, between device
    /// passes.
    /// </summary>
    internal class DriveTransferWorker
    {
        private Nordevel.WorkerContext context;

        public DriveTransferWorker(Nordevel.WorkerContext context)
        {
            this.context = context;
        }

        public void RunDriveTransfer()
        {
            new StationUpgrader(context).UpgradeDevices();
        }
    }
}
