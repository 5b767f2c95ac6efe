/*
 * Runs the enroller device's main loop. On each pass it logs the device memlog once, reconnects to
 * the server when needed (upgrading firmware if the server asks for a newer version), waits for a
 * device event and hands it to a handler. The handlers show a scanned card, provision an IR key,
 * set up a lock or sync a fob, or run a card-issuing session driven by the server. Passes share
 * state through instance fields: the long poll that feeds events, the seconds to linger on the
 * last screen, the reconnect flag, the key-removal flag and the server headers cached for a
 * minute. A cancel marks the worker for a reconnect, and a device protocol error waits for the
 * user to dismiss it, before the loop starts over.
 */
using System;
using System.Text;
using System.Threading;
using App.Credentials;
using App.Server.Faults;
using Codec;
using NordeVel.KeyApi;
using DeviceProtocol;

namespace App.Server
{
    class EnrollmentWorker
    {
        private Nordevel.WorkerContext context;
        private Nordevel.WorkerUpdateUI ui;
        private EnrollerDevice enroller;
        /// <summary>
        /// Set while an IR key is being provisioned. If provisioning is cut short by a cancel, it
        /// stays set, so the next pass of Run makes the user remove the key first.
        /// </summary>
        private bool SuppressRFIDCardDetectMessage;
        
        /// <summary>
        /// Null until Run creates it. IssueCards stops it and sets it to null, so Run builds a new
        /// one and points the device's event source back at it.
        /// </summary>
        private CardEnrollLongPoll longPoll;
        /// <summary>
        /// Seconds Run waits for a follow-up event before redrawing the ready screen.
        /// ShowScannedCard sets it to 10, and Run reads it once and resets it to 0.
        /// </summary>
        private int returnToCardDetectMode;

        
        /// <summary>
        /// True at construction and after every CanceledException, so the next pass reconnects with
        /// the firmware check.
        /// </summary>
        private bool enrollerInitializedSinceLastCtrlCence;

        /// <summary>
        /// Headers reused by GetServerHeaders for up to 60 seconds. Both fields stay null until the
        /// first refresh.
        /// </summary>
        private ServerHeaders cachedInfo;
        private System.Diagnostics.Stopwatch cachedInfoTimer;

        /// <summary>
        /// The cancel callback lets the device's blocking waits end when the worker context is
        /// canceled.
        /// </summary>
        public EnrollmentWorker(Nordevel.WorkerContext workerContext, DeviceLink link)
        {
            context = workerContext;
            enroller = new EnrollerDevice(link, new CancelCallback(workerContext.CheckCancel));
            ui = workerContext.getWUI();
            
            enrollerInitializedSinceLastCtrlCence = true;
        }

        public void Run()
        {
            
            ui.wrkFocusApp();

            // The memlog is logged on the first pass only. If reading it throws, the flag stays
            // true and the next pass tries again.
            bool logMemlog = true;
            try
            {
                while (true)
                {
                    try
                    {
                        if (logMemlog)
                        {
                            string memlog = enroller.ReadMemlog();
                            memlog = "Enroller Memlog:\n" + memlog;
                            // Converts line endings to CRLF for the support log.
                            memlog = memlog.Replace("\n", "\r\n");
                            Nordevel.SupportLog.log(memlog, true,false);
                            logMemlog = false;
                        }
                        context.CheckCancel(0);
                        this.UpdateFooter();
                        this.WaitForKeyRemovalIfNeeded();
                        // Clears any key left over from an earlier IR inspection before waiting
                        // for new events.
                        enroller.SetCurrentKey(null);
                        if (enrollerInitializedSinceLastCtrlCence)
                        {
                            this.ConnectToServer(false);
                            enrollerInitializedSinceLastCtrlCence = false;
                        }
                        if (longPoll == null)
                        {
                            longPoll = new CardEnrollLongPoll(context.getWUI());
                            enroller.eventSource = new ReaderCallback(longPoll.TakeOutcome);
                            longPoll.StartPolling();
                        }
                        IrEvent evt = null;
                        // Example: after ShowScannedCard sets 10, the scanned-card screen stays up
                        // for up to 10 seconds. If no event comes, evt stays null and the ready
                        // screen is shown with no time limit (0).
                        if (returnToCardDetectMode > 0)
                        {
                            int seconds = returnToCardDetectMode;
                            returnToCardDetectMode = 0;
                            evt = this.WaitForEvent(seconds);
                        }
                        if (evt == null)
                        {
                            string extra = "";
                            if (ui.getSettingsFromUI().reverseRFIDBytes) {
                                extra = "\n" + Nordevel.I18N._T("menu.option.reverseRFID");
                            }
                            ui.wrkGeneric(Nordevel.I18N._T("enroller.ready") + extra, Nordevel.Properties.Resources.enroller);
                            evt = this.WaitForEvent(0);
                        }
                        ui.wrkFocusApp();
                        this.HandleEvent(evt);
                    }
                    catch (CanceledException)
                    {
                        // Only these two exception types are caught here. Anything else ends the
                        // loop and reaches the finally block.
                        enrollerInitializedSinceLastCtrlCence = true;
                        Thread.Sleep(1500);
                    }
                    catch (ProtocolException error)
                    {
                        Nordevel.SupportLog.log(error);
                        ui.wrkCloseDialogs();
                        ui.wrkShowError(Nordevel.I18N._T("deviceCommandFailed"));
                        // Blocks until the user dismisses the error, then the loop starts a new
                        // pass.
                        context.WaitForAppEvent(Category.ErrorDismissed);  // wait for ctrl+C
                    }
                }
            }
            finally
            {
                // Stops the long poll however Run exits.
                if (longPoll != null)
                {
                    longPoll.Stop();
                }
            }
        }
        /// <summary>
        /// A negative comparison means the device firmware is older than the server's version.
        /// WriteChunk returns the offset for the next chunk, and the loop ends once that offset
        /// reaches the image length. The method never returns normally after an upgrade: it throws
        /// RetryLaterException so the caller drops the current connection.
        /// </summary>
        private void UpgradeFirmwareIfNeeded(int[] version, ServerClient client)
        {
            if (enroller.GetVersion().CompareFirmware(version[0], version[1]) < 0) {
                string versionText = version[0] + "." + version[1];
                ui.wrkProgress(Nordevel.I18N._T("enroller.downloadingFirmware",versionText), "");
                Byte[] firmware = client.GetUsbDeviceFirmware("enroller");

                ui.wrkProgress(Nordevel.I18N._T("enroller.upgradingFirmware", versionText), "");
                ui.wrkProgressIncrement(0, firmware.Length);
                int offset = 0;
                while (offset < firmware.Length)
                {
                    offset = enroller.WriteChunk(firmware, offset);
                    ui.wrkProgressIncrement(offset, firmware.Length);
                }
                enroller.Finish();
                // Forces the progress bar to full.
                ui.wrkProgressIncrement(1, 1);
                throw new RetryLaterException();
            }
        }
        /// <summary>
        /// First drains queued events with short 50 ms waits, returning at once any event whose
        /// Kind is above 1000 and dropping the rest. It then waits in 500 ms slices. A timeout of 0
        /// means no limit. Example: timeoutSeconds 10 returns null once 10000 ms pass with no
        /// event.
        /// </summary>
        private IrEvent WaitForEvent(int timeoutSeconds = 0)
        {
            while (true)
            {
                IrEvent pending = enroller.NextEvent(50);
                if (pending != null)
                {
                    if ((int)pending.Kind > 1000)
                    {
                        return pending;
                    }
                    continue;
                }
                break;
            }
            System.Diagnostics.Stopwatch totalTimer = new System.Diagnostics.Stopwatch();
            totalTimer.Start();
            System.Diagnostics.Stopwatch pollTimer = new System.Diagnostics.Stopwatch();
            pollTimer.Start();
            bool firstPoll = true;
            while (true)
            {
                IrEvent evt = enroller.NextEvent(500);
                if (evt != null)
                {
                    return evt;
                }
                if (timeoutSeconds > 0 && totalTimer.ElapsedMilliseconds >= timeoutSeconds * 1000)
                {
                    return null;
                }
                // Renews the device's 5-second poll at once and then whenever more than 4000 ms
                // have passed, so a new request goes out before the last one's 5 seconds run out.
                if (firstPoll || pollTimer.ElapsedMilliseconds > 4000)
                {
                    enroller.SetTimeoutSeconds(5u);
                    firstPoll = false;
                    pollTimer.Restart();
                }
            }
        }
        /// <summary>
        /// Run calls this with the firmware check, while GetServerHeaders skips it on refreshes. A
        /// firmware upgrade ends the call with RetryLaterException instead of returning headers.
        /// </summary>
        private ServerHeaders ConnectToServer(bool skipFirmwareCheck = false)
        {
            ServerSession session = new ServerSession(context, new AppEventWaiter(context, enroller));
            ServerClient client = session.OpenSession(enroller.GetVersion(), false);
            this.UpdateFooter();
            if (!skipFirmwareCheck)
            {
                // A server that reports no enroller firmware version cannot be used with this
                // device, so the session stops here.
                if (client.Properties.EnrollerFirmware == null)
                {
                    throw new UserFacingException(Nordevel.I18N._T("serverTooOldForDevice"));
                }
                this.UpgradeFirmwareIfNeeded(client.Properties.EnrollerFirmware, client);
            }
            return client.BuildHeaders();
        }
        private ServerHeaders GetServerHeaders()
        {
            // When cachedInfo is null, the first test short-circuits, so the still-null timer is
            // never read. The timer restarts only after a connect succeeds, so a failed refresh
            // leaves the old values in place.
            if (cachedInfo == null || cachedInfoTimer.ElapsedMilliseconds > 60000) {
                cachedInfo = ConnectToServer(true);
                cachedInfoTimer = new System.Diagnostics.Stopwatch();
                cachedInfoTimer.Start();
            }
            return cachedInfo;
        }
        private void UpdateFooter()
        {
            DeviceId device = enroller.GetVersion();
            // The serial is formatted with a space separator. An account line is added below it
            // only when an account is set.
            string footer = Nordevel.I18N._T("communicator.firmware", enroller.GetName(), device.ToSerialString(' '), device.GetVersionString());
            string account = ui.getSettingsFromUI().ServerAccount;
            if (account != null && account.Length > 0) {
                footer += "\r\n" + Nordevel.I18N._T("settings.account") + " " + account;
            }
            ui.wrkUpdateFooter(footer, null);
        }
        /// <summary>
        /// Kinds that are not listed are logged and ignored. For CardSession, Tag carries the
        /// session string, and for Error it carries the exception to rethrow.
        /// </summary>
        private void HandleEvent(IrEvent evt)
        {
            Nordevel.SupportLog.log("enroller event " + (int)evt.Kind, true, false);

            switch (evt.Kind)
            {
                case IrEventKind.CardScanned:  // something was scanned
                    this.ShowScannedCard(evt.Data);
                    return;
                case IrEventKind.FrontScanButton: // user pushed front scan button
                    this.InspectFrontDevice();
                    return;
                case IrEventKind.RearScanButton: // user pushed rear scan button
                    this.InspectRearDevice();
                    return;
                case IrEventKind.IrDevice: // sleeping
                    this.InspectIRDevice();
                    return;
                case IrEventKind.CardSession: // application specific event
                    this.IssueCards((string)evt.Tag);
                    return;
                case IrEventKind.Error: // exception
                    // Rethrows the exception the device reported, so Run's handlers treat it like
                    // a direct failure.
                    throw (Exception)evt.Tag;

                default:
                    Nordevel.SupportLog.log("Ignore enroller event " + (int)evt.Kind, true, false);
                    return;
            }
        }

        /// <summary>
        /// Pings the device, applies the byte-reversal setting, looks up the card with the cached
        /// headers and shows its details. It then sets a 10-second window for Run to keep this
        /// screen up.
        /// </summary>
        private void ShowScannedCard(byte[] serialNo)
        {
            enroller.SendBuffer(DesfireScripts.BuildPingScript());
            if (ui.getSettingsFromUI().reverseRFIDBytes) {
                Nordevel.SupportLog.log("Reversing RFID", true, false);
                serialNo = ByteConverter.Reversed(serialNo);
            }
            Nordevel.SupportLog.log("CardScan: " + ByteConverter.ToHex(serialNo, false, -1, -1), true, false);
            CardServiceClient client = new CardServiceClient(this.GetServerHeaders());
            ui.wrkProgress(Nordevel.I18N._T("fetchingCardInfoFromServer"), "");
            CardInfo info = client.GetCardInfo(serialNo);
            ui.wrkReadyForRFID(Nordevel.I18N._T("scanned.card"), info.DisplayId, info.CardType + "\n" + info.Description, true);
            returnToCardDetectMode = 10;
        }

        /// <summary>
        /// The flag is set before provisioning starts, so a cancel thrown out of Provision leaves
        /// it set for WaitForKeyRemovalIfNeeded. On AccessDeniedException the flag is cleared and a
        /// key-removed warning is shown for 1.5 seconds.
        /// </summary>
        private void InspectIRDevice()
        {
            ui.wrkProgress(Nordevel.I18N._T("enroller.inspectIRDevice"), "");
            DeviceId keyId = enroller.ReadKeySerial(3);
            SuppressRFIDCardDetectMessage = true;
            enroller.SetCurrentKey(keyId);
            KeyProvisioner inspector = new KeyProvisioner(keyId, enroller, context);
            try {
                inspector.Provision();
                this.WaitForKeyRemoval();
                context.CheckCancel(2000);  // wait for IR module to say goodbye
                SuppressRFIDCardDetectMessage = false;
            }
            catch (AccessDeniedException error)
            {
                Nordevel.SupportLog.log(error);
                SuppressRFIDCardDetectMessage = false;
                ui.wrkShowWarning(Nordevel.I18N._T("key.removed"));
                Thread.Sleep(1500);
            }
        }

        /// <summary>
        /// Warns and waits only when the flag is set and a key can still be read. The flag is
        /// cleared in every case.
        /// </summary>
        private void WaitForKeyRemovalIfNeeded()
        {
            if (SuppressRFIDCardDetectMessage && enroller.TryReadKeySerial() != null)
            {
                ui.wrkShowWarning(Nordevel.I18N._T("please.remove.key"));
                this.WaitForKeyRemoval();
            }
            SuppressRFIDCardDetectMessage = false;
        }

        /// <summary>
        /// Checks for cancel every 500 ms, so a cancel can end the wait even while the key stays in
        /// place.
        /// </summary>
        private void WaitForKeyRemoval()
        {
            while (enroller.TryReadKeySerial() != null)
            {
                context.CheckCancel(500);
            }
        }

        private void InspectFrontDevice()
        {
            ui.wrkProgress(Nordevel.I18N._T("enroller.inspectIRDevice"), "");
            DeviceId lockId = enroller.ReadLockSerial(3);
            // Supported lock models get the battery-lock setup; every other device is synced as a
            // fob through the front reader.
            if (ProductCodes.IsSupportedModel(lockId.ProductId))
            {
                new BatteryLockSetup(lockId, enroller, context).Run();
                return;
            }
            new FobSyncWorker(new DesfireTransport(enroller, DesfireMode.Front), context).SyncFob();
        }

        private void InspectRearDevice()
        {
            ui.wrkProgress(Nordevel.I18N._T("enroller.inspectIRDevice"), "");
            // The rear button always syncs a fob through the rear reader, with no lock check.
            new FobSyncWorker(new DesfireTransport(enroller, DesfireMode.Rear), context).SyncFob();
        }

        private void IssueCards(string session)
        {
            // Issuing cards replaces the long poll with direct reader polling; Run starts a new
            // long poll on its next pass because longPoll is null.
            longPoll.Stop();
            longPoll = null;
            // For the rest of the session, NextEvent reads straight from the reader through
            // PollEvent.
            enroller.eventSource = new ReaderCallback(enroller.PollEvent);
            CardServiceClient client = new CardServiceClient(this.GetServerHeaders(), session);
            try
            {
                // Each loop pass handles one tap. Result 2 accepts the card. Result 1 shows the
                // server's error and waits for another tap. Result 3 writes the card app, reports
                // it and accepts the card, or retries on a card error. Any other Result value
                // breaks out and throws.
                CardScanResult result;
                while (true)
                {
                    byte[] serialNo = this.WaitForCardTap(client);


                    if (ui.getSettingsFromUI().reverseRFIDBytes) {
                        Nordevel.SupportLog.log("Reversing RFID", true, false);
                        serialNo = ByteConverter.Reversed(serialNo);
                    }


                    Nordevel.SupportLog.log("CardScan: " + ByteConverter.ToHex(serialNo, false, -1, -1), true, false);

                    ui.wrkProgress(Nordevel.I18N._T("sending.scan.to.server"), "");
                    result = client.ScanCard(serialNo);
                    if (result.Result == 2)
                    {
                        this.ShowCardAccepted(result.CardString);
                        return;
                    }
                    if (result.Result == 1)
                    {
                        enroller.SendBuffer(DesfireScripts.BuildCardRejectedScript());
                        ui.wrkShowWarning(result.ErrorMessage);
                        // Waits 4 seconds without renewing the card poll before inviting the next
                        // tap.
                        this.WaitWithPolling(4000, false);
                        continue;
                    }
                    if (result.Result == 3)
                    {
                        ui.wrkProgress(Nordevel.I18N._T("enroller.ev3Writing"), "");
                        try
                        {
                            byte[] signature = this.WriteDesfireApp(result.Card);
                            // Reports the app id bytes with the 4-byte signature that
                            // WriteDesfireApp returned.
                            client.ReportWriteSuccess(result.Card.AppIdBytes, signature);
                            this.ShowCardAccepted(result.CardString);
                            return;
                        }
                        catch (DesfireException error)
                        {
                            Nordevel.SupportLog.log(error);

                            String msg = Nordevel.I18N._T("enroller.desfireErrorRetry");
                            // Error code 14 gets its own message. All other card errors use the
                            // generic retry text.
                            if (error.ErrorCode == 14) {
                                msg = Nordevel.I18N._T("desfire.err.memfull");
                            }

                            enroller.SendBuffer(DesfireScripts.BuildCardRejectedScript());
                            ui.wrkShowWarning(msg);
                            client.ReportError(error);
                            
                            // Unlike the rejection path above, this wait keeps renewing the card
                            // poll.
                            this.WaitWithPolling(3000, true);
                            continue;
                        }
                    }
                    break;
                }
                throw new System.Exception("invalid CardScanResponse: " + result.Result);
            }
            catch (CardIssueCanceledException)
            {
                // The server ended the session. Returning here lets Run start a new long poll on
                // its next pass.
                Nordevel.SupportLog.log("card session closed by server",true,false);
            }
        }

        /// <summary>
        /// The signature is the first 4 bytes of an HMAC-SHA256 of "SIG" keyed by the app key,
        /// computed before the card is touched. Card errors are recovered by code: 275 tries to
        /// authenticate the existing app, 277 is relabeled 274, and 274 deletes and recreates the
        /// app. Example: CreateApp fails with 277, the code becomes 274, the app is deleted and
        /// created again, authentication runs and the signature is returned.
        /// </summary>
        private byte[] WriteDesfireApp(CreateAppRequest app)
        {
            AuthenticateRequest auth = new AuthenticateRequest();
            auth.AppId = app.AppId;
            auth.AppIdBytes = app.AppIdBytes;
            auth.AuthKey = app.AppKey;
            auth.KeyNo = 1;
            byte[] signature = ByteConverter.HmacSha256(app.AppKey, Encoding.UTF8.GetBytes("SIG"));
            signature = ByteConverter.Slice(signature, 0, 4);
            DesfireException failure = null;
            try
            {
                Nordevel.SupportLog.log("Creating desfire AppID 0x" + app.AppId.ToString("X"), true, false);
                enroller.CreateApp(app);
            }
            catch (DesfireException createError)
            {
                failure = createError;
            }
            if (failure != null)
            {
                // If authenticating the existing app fails with 274, the method falls through to
                // the delete-and-recreate branch below.
                if (failure.ErrorCode == 275)  // already exists
                {
                    failure = null;
                    try
                    {
                        Nordevel.SupportLog.log("App already exists, confirm authenticate", true, false);
                        enroller.Authenticate(auth);
                        Nordevel.SupportLog.log("success",true,false);
                        return signature;
                    }
                    catch (DesfireException authError)
                    {
                        failure = authError;
                    }
                }
                else if (failure.ErrorCode == 277)  // falied incomplete
                {
                    Nordevel.SupportLog.log("App incomplete, wrong key",true,false);
                    // Relabeling the error sends it into the delete-and-recreate branch.
                    failure.ErrorCode = 274;
                }

                // falied authenticate
                if (failure != null && failure.ErrorCode == 274)
                {
                    failure = null;
                    
                    Nordevel.SupportLog.log("Delete app because wrong key", true, false);
                    // DeleteApp and the second CreateApp are not wrapped here, so their errors go
                    // straight to the caller.
                    enroller.DeleteApp(app.AppId, app.AppIdBytes);

                    Nordevel.SupportLog.log("Create app anew", true, false);
                    enroller.CreateApp(app);
                }
            }
            if (failure == null)
            {
                Nordevel.SupportLog.log("Confirm authenticate", true, false);
                enroller.Authenticate(auth);
                Nordevel.SupportLog.log("success",true,false);
                return signature;
            }
            // Reached for any other create error, or for an authenticate error with a code other
            // than 274.
            throw failure;
        }

        /// <summary>
        /// Signals acceptance on the device, shows the card text and holds that screen for 4
        /// seconds while polling.
        /// </summary>
        private void ShowCardAccepted(string cardText)
        {
            enroller.SendBuffer(DesfireScripts.BuildCardAcceptedScript());
            ui.wrkGeneric(Nordevel.I18N._T("enroller.cardAccepted", cardText), Nordevel.Properties.Resources.key_ready);
            this.WaitWithPolling(4000, true);
        }

        /// <summary>
        /// Events returned during the wait are dropped. sincePoll counts 500 ms per NextEvent call
        /// rather than measured time, so with polling on the request is renewed after every six
        /// calls. Example: a 4000 ms wait sends one request at the start and another around the
        /// 3000 ms mark.
        /// </summary>
        private void WaitWithPolling(int milliseconds, bool poll = true)
        {
            if (poll)
            {
                enroller.SetTimeoutSeconds(5u);
            }
            System.Diagnostics.Stopwatch timer = new System.Diagnostics.Stopwatch();
            timer.Start();
            int sincePoll = 0;
            while (timer.ElapsedMilliseconds < milliseconds)
            {
                enroller.NextEvent(500);
                sincePoll += 500;
                if (sincePoll >= 3000 && poll)
                {
                    sincePoll = 0;
                    enroller.SetTimeoutSeconds(5u); // poll for card
                }
            }
        }

        /// <summary>
        /// First drains any queued events, checking for cancel between them. Then, every 2 seconds
        /// until a card is scanned, it tells the server the worker is ready, invites a tap and
        /// renews the card poll. Events of other kinds are dropped.
        /// </summary>
        private byte[] WaitForCardTap(CardServiceClient client)
        {
            ui.wrkGeneric(Nordevel.I18N._T("enroller.readyIssueCard"), Nordevel.Properties.Resources.card_issue_mode);
            while (enroller.NextEvent(50) != null)
            {
                context.CheckCancel(0);
            }
            IrEvent evt;
            do
            {
                client.SignalReady();
                enroller.SendBuffer(DesfireScripts.BuildInviteTapScript());                // invite taps
                enroller.SetTimeoutSeconds(5u);      // poll for card
                context.CheckCancel(0);
                evt = enroller.NextEvent(2000);
            }
            while (evt == null || evt.Kind != IrEventKind.CardScanned);
            return evt.Data;
        }
    }
    /// <summary>
    /// Builders for fixed packet sequences sent to the device through SendBuffer. Each call returns
    /// a new PacketBuilder, so callers never share one.
    /// </summary>
    class DesfireScripts
    {
        public static PacketBuilder BuildPingScript() {
            PacketBuilder builder = new PacketBuilder();
            builder.WriteHeader(42, 250, 242);
            return builder;
        }
        public static PacketBuilder BuildInviteTapScript() { // invite taps
            PacketBuilder builder = new PacketBuilder();
            builder.WriteHeader(38, 40, 210);
            builder.WriteHeader(0, 40, 194);
            builder.WriteHeader(38, 40, 226);
            return builder;
        }
        public static PacketBuilder BuildCardAcceptedScript() { // Card accepted
            PacketBuilder builder = new PacketBuilder();
            builder.WriteHeader(40, 140, 2);
            builder.WriteHeader(45, 240, 242);
            builder.WriteHeader(0, 500, 242);
            return builder;
        }
        public static PacketBuilder BuildCardRejectedScript() { // Card rejected
            PacketBuilder builder = new PacketBuilder();
            builder.WriteHeader(38, 140, 113);
            builder.WriteHeader(32, 400, 113);
            // Repeats the same pair of headers six times, so the script holds 14 headers in all.
            for (int i = 0; i < 6; i++) {
                builder.WriteHeader(0, 100, 8);
                builder.WriteHeader(0, 200, 113);
            }
            return builder;
        }
    }
}
