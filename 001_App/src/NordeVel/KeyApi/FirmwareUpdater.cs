/*
 * Drives one service pass over a connected device. It reads the device identity and registers the
 * device with the server if it is unknown. It then either uploads new firmware and stops, or
 * replays the server's configuration plan, resets the device and reports completion. Afterwards it
 * looks for the device again and polls it until an exchange fails. The DeviceSession and server
 * client are shared by all steps, and Execute fixes the order in which they run.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using App.Credentials;
using App.Server.Faults;
using Codec;
using Nordevel;

namespace NordeVel.KeyApi
{
    internal class FirmwareUpdater : IEventWaiter
    {
        Nordevel.WorkerContext _context;
        Nordevel.WorkerUpdateUI _wui;
        DeviceSession _comm;
        KeyServiceClient _server;
        DeviceId _dev_info;

        public FirmwareUpdater(Nordevel.WorkerContext context, DeviceLink com)
        {
            // The session is built on the given link with the context's CheckCancel as its cancel
            // callback.
            _context = context;
            _wui = context.getWUI();

            _comm = new DeviceSession(com, new CancelCallback(context.CheckCancel));
        }

        //---

        public void Execute()
        {
            // The device id from GetVersion is needed to create the server client, and both must
            // exist before the addition, firmware and plan steps run.
            _wui.wrkProgress(I18N._T("websta2.inspecting"), "");

            _dev_info = _comm.GetVersion();

            _wui.wrkUpdateFooter(I18N._T("communicator.firmware", _comm.GetName(), _dev_info.ToSerialString(' '), _dev_info.GetVersionString()), null);

            // --- check for upgrades or additions ---

            ServerSession session = new ServerSession(_context, this);
            // _server must exist before check_for_add and the firmware check, which both go
            // through it.
            _server = session.CreateAuditClient(_dev_info);

            check_for_add();

            _wui.wrkProgress(I18N._T("websta2.configuring"), "");
            _wui.wrkProgressIncrement(0, 100);

            // stop here if the firmware has just been upgraded
            if (check_for_fw_upgrade()) return;

            syslog_start();
            // The plan comes from the server for this device id, and each step's name, service,
            // sequence and data are sent to the device unchanged.
            UpdatePlan plan = saved_config_for(_dev_info);

            SupportLog.log(plan.Steps.Count + " plan steps", enclosing_event: true);

            int seq_base = 1;
            // Progress counts one unit per step plus one for completion. Example: with 3 steps the
            // maximum is 5, the steps report 2, 3 and 4, and completion reports 5.
            int seq_max = plan.Steps.Count + 2;
            foreach( PlanStep step in plan.Steps )
            {
                SupportLog.log("step: " + step.Name + ", " + step.Data.Length + " bytes", enclosing_event: true);

                _comm.SendCommand(step.Name, step.Service, step.Sequence, step.Data);

                seq_base++;
                _wui.wrkProgressIncrement(seq_base, seq_max);

                _context.CheckCancel(50);
            }

            _comm.SoftReset();

            // The session is closed and cleared after the soft reset; dev_info_log later opens a
            // new one found by product id.
            _comm.Disconnect(); // close
            _comm = null;

            // Completion is reported only after every step and the reset have succeeded; an
            // exception earlier skips it.
            _server.CompleteStation(_dev_info);

            seq_base++;
            _wui.wrkProgressIncrement(seq_base, seq_max);

            _context.CheckCancel(50);

            dev_info_log();
        }

        /// <summary>
        /// Runs only for a device the server does not know. It prompts for text, waits for the
        /// TextEntered event and passes the token to AddStation. A null or empty token ends the run
        /// with a user-facing cancel message.
        /// </summary>
        void check_for_add()
        {
            // --- if addition is required, do it now ---

            if(!_server.CheckStationExists(_dev_info))
            {
                // addition required

                WuiTextPromptParams wuip = new WuiTextPromptParams();
                wuip.title = I18N._T("websta2.add.title");
                wuip.detail = I18N._T("websta2.add.detail", _dev_info.ToSerialString(' '));
                wuip.btnOK = I18N._T("websta2.add.btnAdd");
                _wui.wrkPromptForText(wuip);

                // this should cancel wait if 'cancel' is clicked
                AppEvent ret = _context.WaitForAppEvent(Category.TextEntered);
                if (ret.Token == null || ret.Token == "")
                    throw new UserFacingException(I18N._T("canceled"));

                _wui.wrkProgress(I18N._T("websta2.add.adding"), "");
                _server.AddStation(_dev_info, ret.Token);
            }
        }

        void dev_info_log()
        {
            // Polls the device with CheckCancel(1000) between rounds. Any exception, whether from
            // a failed exchange or from CheckCancel, ends polling and is only logged.
            _wui.wrkShowInfo(I18N._T("websta2.readyMessage"));
            _context.CheckCancel(6000);

            _comm = waitForDevice();
            // With no matching device there is nothing to poll, so the pass ends quietly.
            if (_comm == null) return;

            try
            { 
                do
                {
                    _comm.Poll();
                    _context.CheckCancel(1000);
                }
                while (true);
            }
            catch(Exception e)
            {
                SupportLog.log("ignore " + e.Message, enclosing_event: true);
            }
        }

        DeviceSession waitForDevice()
        { 
            // Takes the first device that reports DeviceSession.ProductId and ignores any further
            // matches.
            List<DeviceInfo> l = DeviceLink.Query(new int[] { DeviceSession.ProductId });
            if(0 < l.Count)
            { 
                _context.CheckCancel(125);  // full-close disables connection right-away
                return new DeviceSession(new DeviceLink(l[0].GetPath()), new CancelCallback(_context.CheckCancel));
            }

            return null;
        }

        void syslog_start()
        {
            // Devices with firmware older than version 2.13 are skipped without reading their log.
            if( _dev_info.CompareFirmware(2, 13) < 0 )
            {
                SupportLog.log("Skip syslog because firmware is old", enclosing_event:true);
                return;
            }

            string syslog = _comm.ReadSyslog();

            // Line endings are converted to CRLF before the log text is written.
            syslog = syslog.Replace("\n", "\r\n");

            SupportLog.log("WebStation2 syslog:", enclosing_event: true);
            SupportLog.log(syslog, enclosing_event: true);
        }

        bool check_for_fw_upgrade()
        {
            // A null package means no upgrade. Otherwise the image is sent, the link is closed,
            // and a 17-tick progress bar runs for about 17 seconds before returning true, so
            // Execute stops without configuring.
            FirmwareInfo pkg = _server.GetFirmware(_dev_info);

            if (pkg != null)
            {
                _wui.wrkProgress(I18N._T("websta2.fw.upgrading"), I18N._T("websta2.fw.upgradeVersion", pkg.FirmwareVersionName));
                _comm.SendFirmware(pkg.FirmwareImage, _wui);

                // cannot reboot right away because HW may need to apply delayed flash erases
                _comm.Disconnect(); // close

                _wui.wrkProgress(I18N._T("websta2.fw.applying"), I18N._T("websta2.fw.applyingPleaseWait"));

                // apply delay progress
                int ticks = 17;
                for (int progress = 0; progress < ticks; progress++)
                {
                    _wui.wrkProgressIncrement(progress, ticks);
                    Thread.Sleep(1000);
                }

                return true;
            }

            return false;
        }

        UpdatePlan saved_config_for(DeviceId dev_info)
        {
            // Fetches the raw plan bytes for this device id from the server and parses them into
            // the ordered steps that Execute sends.
            byte[] data = _server.GetConfigPlan(dev_info);
            UpdatePlan plan = new UpdatePlan();
            plan.Parse(data);

            return plan;
        }

        //--

        public AppEvent WaitFor(Category e)
        {
            // Lets ServerSession wait for application events through the worker context.
            return _context.WaitForAppEvent(e);
        }
    }
}
