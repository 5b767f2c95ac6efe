using System;
using App.Credentials;
using Codec;
using NordeVel.KeyApi;

namespace App.Server.Faults
{
    /// <summary>
    /// Handles the RFID card reader (PID 355) while it is plugged in: registers it with the server
    /// through a session, shows it ready and serves it until it is unplugged.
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
            Nordevel.WorkerUpdateUI ui = context.getWUI();
            RfidReader reader = new RfidReader(link, new CancelCallback(context.CheckCancel));
            DeviceId id = reader.GetVersion();
            ui.wrkUpdateFooter(Nordevel.I18N._T("communicator.firmware", Nordevel.I18N._T("rfidReader.productName"), id.ToSerialString(' '), id.GetVersionString()), null);

            // The session's prompts wait through EventWaiter, which keeps serving the reader.
            new ServerSession(context, new EventWaiter(context, reader)).OpenSession(id, false);
            ui.wrkShowInfo(Nordevel.I18N._T("rfidReader.readyMessage"));

            // A failed exchange is the reader being unplugged, the normal end.
            try
            {
                while (true)
                {
                    context.CheckCancel(1000);
                    reader.ReadBlock(1);
                }
            }
            catch (DeviceException e)
            {
                Nordevel.SupportLog.log("RFID reader gone: " + e.Message);
            }
        }
    }
}
