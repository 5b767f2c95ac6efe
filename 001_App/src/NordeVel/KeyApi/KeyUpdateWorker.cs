using App.Credentials;
using App.Server.Faults;
using Codec;

namespace NordeVel.KeyApi
{
    /// <summary>
    /// The key loop of a communicator: waits for a key, provisions it, then waits until it is
    /// taken off. Cancel leaves the key until it is taken off; errors go back to the caller.
    /// </summary>
    internal class KeyUpdateWorker
    {
        private Nordevel.WorkerContext context;
        private IFrameSource io;

        public KeyUpdateWorker(Nordevel.WorkerContext context, IFrameSource io)
        {
            this.context = context;
            this.io = io;
        }

        public void RunKeyLoop()
        {
            Nordevel.WorkerUpdateUI wui = context.getWUI();
            DeviceId comm = io.GetVersion();
            while (true)
            {
                wui.wrkUpdateFooter(Nordevel.I18N._T("communicator.firmware", io.GetName(), comm.ToSerialString(' '), comm.GetVersionString()), null);
                wui.wrkShowInfo(Nordevel.I18N._T("please.insert.key"));
                DeviceId key = null;
                while (key == null)
                {
                    context.CheckCancel(0);
                    key = io.WaitForKey(500);
                }
                try
                {
                    new KeyProvisioner(key, io, context).Provision();
                }
                catch (AccessDeniedException)
                {
                    wui.wrkShowWarning(Nordevel.I18N._T("key.removed"));
                    context.CheckCancel(1500);
                }
                catch (CanceledException)
                {
                    // Cancel, or the end of a syslog capture: this key is done until it is taken off.
                    wui.wrkShowInfo(Nordevel.I18N._T("please.remove.key"));
                }
                // WaitForKeyRemoval is true once the key has been taken off.
                while (!io.WaitForKeyRemoval(125))
                {
                    context.CheckCancel(0);
                }
            }
        }
    }
}
