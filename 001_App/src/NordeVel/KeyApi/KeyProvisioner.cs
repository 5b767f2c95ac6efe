/*
 * Runs one inspection of an attached key. It reads the key's state, checks its serial, restarts or
 * replaces its script, asks the server for a plan, and updates key and radio firmware. It then
 * carries out each plan step by relaying the key's HTTP-style requests to the server and the
 * server's responses back to the key. Provision is the full path, and EnsureSession only sets up
 * the server client and reports status. Several methods share and replace the device, keyClient,
 * deviceState, srv and serverInfo fields, so later steps see an upgraded key. Every user prompt
 * goes through the worker UI and WaitFor, which polls app events while watching for the key being
 * removed.
 */
using App.Credentials;
using App.Server.Faults;
using Codec;

namespace NordeVel.KeyApi {
    /// <summary>
    /// Implements IEventWaiter through WaitFor, which ServerSession receives as `this` and which
    /// the prompts below use to block until the worker posts a matching event.
    /// </summary>
    public class KeyProvisioner : IEventWaiter {
        /// <summary>
        /// Frame source that carries every key exchange. It also drives the LEDs and enabled state,
        /// and reports wiring, removal and reconnects.
        /// </summary>
        private IFrameSource io;
        /// <summary>
        /// Identity of the key. It is replaced by deviceState.Key after the serial check and by the
        /// re-read id after a firmware upgrade.
        /// </summary>
        private DeviceId device;
        private Nordevel.WorkerContext workerContext;
        /// <summary>
        /// Fixed in the constructor from the key serial. It is the default name in the footer and
        /// the configure-with value for CONFIGURE and DISABLE steps.
        /// </summary>
        private string issueOrMissionNumber;
        /// <summary>
        /// Server client. It stays null until Provision or EnsureSession creates it, and
        /// EnsureSession creates it only once per instance.
        /// </summary>
        private KeyServiceClient srv;
        private KeyClient keyClient;
        private ServerInfo serverInfo;
        /// <summary>
        /// Null until the first GetBasicInfo, so setLeds and updateKeyInfo check for null before
        /// reading battery or radio data.
        /// </summary>
        private BasicInfo deviceState = null;
        /// <summary>
        /// Count of /events responses already pushed during the current configure pass. configure
        /// resets it and formatStatusInfo advances it.
        /// </summary>
        private int numEventExports = 0;
        /// <summary>
        /// Running total of audit events parsed from /events request bodies in the current
        /// configure pass. It is shown in the progress bar text.
        /// </summary>
        private int totalEventExports = 0;
        /// <summary>
        /// Value handed to ReadRegister, PrepareScriptSlot, RunScriptSlot and ErasePasswords.
        /// Provision adjusts it once before first use.
        /// </summary>
        private int authenticationCacheSlotForInspection;

        /// <summary>
        /// Builds the key client from the frame source for this key id. Provision and the firmware
        /// path later replace that client.
        /// </summary>
        public KeyProvisioner(DeviceId key, IFrameSource io, Nordevel.WorkerContext workerContext) {
            this.io = io;
            this.device = key;
            this.issueOrMissionNumber = key.ToSerialString('K');
            this.workerContext = workerContext;
            this.keyClient = io.CreateKeyClient(key);
            this.authenticationCacheSlotForInspection = 46414561;
        }

        /// <summary>
        /// Busy and Idle are exclusive. For a lithium key, Charging takes precedence over Linked. A
        /// non-lithium key or unknown state adds neither flag.
        /// </summary>
        private void setLeds(bool inspecting, int timeout) {
            LockFlags flags = LockFlags.None;
            if (inspecting) {
                flags |= LockFlags.Busy;
            } else {
                flags |= LockFlags.Idle;
            }
            if (deviceState != null && deviceState.IsLithium) {
                if (deviceState.IsCharging) {
                    flags |= LockFlags.Charging;
                } else if (deviceState.IsPaired) {
                    flags |= LockFlags.Linked;
                }
            }
            // The timeout argument comes from the caller: Provision passes 30 while inspecting,
            // and stopBeingInspected and EnsureSession pass 360.
            io.Configure(flags, timeout, LockFlags.Blink, 250);
        }

        public void Provision() {
            // An odd value is multiplied by 8, which makes it even, so a second call on the same
            // instance leaves it unchanged.
            if ((authenticationCacheSlotForInspection & 1) != 0) {
                authenticationCacheSlotForInspection *= 8;
            }
            var wui = workerContext.getWUI();
            wui.wrkProgress(Nordevel.I18N._T("inspecting.key"), "");
            // At this point deviceState is usually still null, so the footer shows only the name
            // and firmware, with no battery gauge.
            this.updateKeyInfo(null);
            // Syslog capture is a separate mode. It reads the log, waits briefly and ends without
            // any server contact or plan.
            if (wui.getSettingsFromUI().captureKeySyslog) {
                this.doReadKeySyslog();
                return; // No further processing.  no WebService interaction at all.
            }

            deviceState = keyClient.GetBasicInfo();

            // The frame source is enabled only for lithium keys. stopBeingInspected sets this
            // again at the end.
            io.SetEnabled(deviceState.IsLithium);
            // For a lithium key, a wired key counts as charging, so setLeds sets the
            // Charging flag.
            if (deviceState.IsLithium && !deviceState.IsCharging && io.IsKeyWired()) {
                deviceState.IsCharging = true;
            }

            // LEDs now show busy, plus Charging or Linked for lithium keys, as computed from the
            // state just read.
            setLeds(true, 30);

            var hardwareDeviceSerialNumber = device.GetSerialBytes();
            var coreDeviceSerialNumber = deviceState.Key.GetSerialBytes();
            // The serial read over the frame source must match the serial the key reports itself.
            // Any difference aborts before anything is written.
            var deviceSerialMismatch = !System.Linq.Enumerable.SequenceEqual(hardwareDeviceSerialNumber, coreDeviceSerialNumber);
            if (deviceSerialMismatch) {
                throw new System.Exception("key serial mismatch");
            }

            // From here on, the key's own reported id is used, including its product id and
            // firmware version.
            device = deviceState.Key;

            // A session left open on the key is ended first, so the new exchanges do not run
            // inside it.
            if (deviceState.InSession) {
                keyClient.EndSession(false);
            }
            // Redraws the footer now that deviceState holds battery and radio data.
            this.updateKeyInfo(null);

            // Peek at what the state of the CyberKey script is.
            VersionInfo scriptInfo = keyClient.GetScriptInfo();
            // A slot number above zero means some script is installed. Zero leaves
            // keyAccountNumber at 0 and skips the script checks.
            bool haveKeyScript = scriptInfo.Slot > 0;
            int keyAccountNumber = 0;
            if (haveKeyScript) {
                // The script is accepted only when it has a pass and the register at the adjusted
                // slot reads exactly 1. Any other script is rejected.
                bool isFenmenexScript = scriptInfo.HasPass && keyClient.ReadRegister(authenticationCacheSlotForInspection) == 1;
                Nordevel.SupportLog.log(
                    "Script Ver " + scriptInfo.ScriptVersion + "; bytecode fnum " +
                    scriptInfo.Slot + "; bytecode CRC " +
                    ByteConverter.ToHex(scriptInfo.Crc, false, -1, -1) + "; have SCRIPT_PASS " + scriptInfo.HasPass +
                    "; is Fenmenex SCRIPT_PASS " + isFenmenexScript, true, false);
                // A failed restart is only logged, and inspection continues with the script state
                // as found.
                try {
                    keyClient.RestartScript();
                } catch (KeyScriptException r) {
                    Nordevel.SupportLog.log("Key script was down! Reason: " + r.Message, true, false);
                }
                // The account number is optional. If it cannot be read, it stays 0 and the plan
                // request still goes ahead.
                if (isFenmenexScript) {
                    try {
                        keyAccountNumber = keyClient.GetAccountNumber();
                        Nordevel.SupportLog.log("Key account number is " + keyAccountNumber, true, false);
                    } catch (KeyScriptException r) {
                        Nordevel.SupportLog.log("Unable to determine key account due to: " + r.Message, true, false);
                    }
                } else {
                    // An installed script that fails the register check stops the inspection
                    // before the server is contacted.
                    throw new UserFacingException(Nordevel.I18N._T("this.key.has.an.unsupported.rd.party.script"));
                }
            } else {
                Nordevel.SupportLog.log("Key has no script!", true, false);
            }

            // The session receives this instance as its event waiter, and the frame source version
            // selects the audit client.
            var host = new ServerSession(workerContext, this);
            var keyId = io.GetVersion();
            srv = host.CreateAuditClient(keyId);
            serverInfo = srv.CachedServerInfo;
            var communicatorInfo = srv.GetCommunicatorInfo();
            // The time-zone text returned here is written to the key once, on the first plan step.
            var tzIdStr = srv.GetDstInfo(communicatorInfo.TimeZone);
            Nordevel.SupportLog.log("Time Zone " + tzIdStr, true, false);

            // Battery voltage is reported before planning, so the server sees the key even if the
            // plan is denied.
            srv.ReportStatus(device, deviceState.BatteryVoltage);

            wui.wrkProgress(Nordevel.I18N._T("planning"), "");

            // Determine what to do with the key.
            var plan = srv.GetKeyPlan(issueOrMissionNumber, keyAccountNumber);
            // A denied plan throws here, before any firmware, script or configuration change.
            plan.ThrowIfDenied();

            Nordevel.SupportLog.log("Plan " + string.Join(",", plan.PlanCodes), true, false);

            if (deviceState.HasCommPassword) Nordevel.SupportLog.log("Key enforces comm-password", true, false);

            // Key firmware goes first, because updateKeyFirmware can replace device and keyClient.
            // The radio check and script steps then work on the upgraded key.
            this.updateKeyFirmware();
            this.updateBluetoothRadioFirmware();

            // The built-in radio update runs only for the two old radio types and only when the UI
            // setting asks for it. It then ends Provision without running the plan.
            if (device.HasOldRadioC() || device.HasOldRadioD()) {
                if(wui.getSettingsFromUI().forceBluetoothRadioFirmwareUpdate) {
                    updateOldBluetoothRadio();
                    return; // no further processing
                }
            }

            wui.wrkProgress(Nordevel.I18N._T("checking.key.script"), "");
            // The server compares the key's script version and CRC with its own and says whether
            // it is too old or has a script to send.
            var checkScript = srv.CheckKeyScript(device, scriptInfo.ScriptVersion, scriptInfo.Crc);

            // For servers that cannot check scripts, only product ids below 118 go on. The cached
            // server script is sent unless the installed version and CRC already match.
            if (checkScript.IsServerTooOld) {
                if (device.ProductId >= 118) {
                    throw new UserFacingException(Nordevel.I18N._T("your.server.needs.to.be.upgraded.before.it.can.support.this.type.of.cyberkey"));
                }
                bool upToDate = haveKeyScript && scriptInfo.ScriptVersion == serverInfo.KeyScriptVersion && System.Linq.Enumerable.SequenceEqual(scriptInfo.Crc, serverInfo.KeyScriptCrc);
                if (!upToDate) {
                    wui.wrkProgress(Nordevel.I18N._T("downloading.key.script"), "v" + serverInfo.KeyScriptVersion);
                    var script = srv.GetKeyScript();
                    // sendKeyScript writes into the slot other than the current one, then starts
                    // it.
                    this.sendKeyScript(scriptInfo.Slot, serverInfo.KeyScriptVersion, script);
                }
            } else if (checkScript.IsScriptAvailable) {
                this.sendKeyScript(scriptInfo.Slot, checkScript.ScriptVersion, checkScript.ScriptBytecode);
            }
            // Only product id 114 gets the wifi bundle check.
            if(device.ProductId == 114) {
                this.uploadWifiBundle();
            }

            bool didDisableCyberkey = false;
            // Plan codes run in order. PLEASE_RETURN_TO_VAULT shows a warning and returns at once,
            // skipping any later steps, storage cleanup and stopBeingInspected.
            for (int stepNum = 0; stepNum < plan.PlanCodes.Length; stepNum++) {
                string cmd = plan.PlanCodes[stepNum];
                Nordevel.SupportLog.log("Plan Step " + cmd, true, false);
                string configureWith;
                // ISSUE asks the user for a number and checks it with the server. The DISABLE
                // variants and CONFIGURE use the key's own number, with DISABLE- prefixed for the
                // disabling steps.
                if (cmd == "ISSUE") {
                    configureWith = this.requestIssueOrMissionNumber();
                } else if (cmd == "DISABLE_MISSION") {
                    wui.wrkProgress(Nordevel.I18N._T("ending.mission"), "");
                    configureWith = "DISABLE-" + issueOrMissionNumber;
                } else if (cmd == "DISABLE") {
                    wui.wrkProgress(Nordevel.I18N._T("disabling.key"), "");
                    configureWith = "DISABLE-" + issueOrMissionNumber;
                } else if (cmd == "DISABLE_LOST_KEY") {
                    wui.wrkProgress(Nordevel.I18N._T("disabling.lost.key"), "");
                    configureWith = "DISABLE-" + issueOrMissionNumber;
                } else if (cmd == "PLEASE_RETURN_TO_VAULT") {
                    string txt;
                    // An empty, missing or "?" vault name counts as a shared vault and gets the
                    // generic message.
                    if(plan.VaultName == null || plan.VaultName.Length == 0 || plan.VaultName == "?") {
                        txt = Nordevel.I18N._T("this.is.a.shared.vault.key.please.return.it.to.a.vault");
                    } else {
                        txt = Nordevel.I18N._T("please.return.this.key.to.the.vault.named", plan.VaultName);
                    }
                    wui.wrkShowWarning(txt);
                    return;
                } else if (cmd == "CONFIGURE") {
                    wui.wrkProgress(Nordevel.I18N._T("configuring.key"), "");
                    configureWith = issueOrMissionNumber;
                } else {
                    throw new System.Exception("Unsupported plan step " + cmd);
                }

                // Only non-disabling values fetch key info, so PIN creation or verification
                // happens only when configuring or issuing.
                if (!configureWith.StartsWith("DISABLE")) {
                    var cmdInfo = srv.GetKeyInfo(configureWith);
                    this.updateKeyInfo(cmdInfo.KeyName);
                    if (cmdInfo.MustCreateNewPin) {
                        this.askSetNewPin(cmdInfo);
                    } else if (cmdInfo.MustVerifyPin) {
                        this.askVerifyPin(cmdInfo);
                    }
                } else {
                    this.updateKeyInfo(null);
                }

                // Before each pass-through, an enroller-type source must see the same key again,
                // and a comm-password key must be unlocked.
                reconnectCoreForBluetoothCores();
                this.unlockWifiOrBluetooth();

                // The zone setting is written only once, before the first step's configuration.
                if (stepNum == 0) {
                    keyClient.SetZoneConfig(tzIdStr);
                }

                // The flag is recomputed for each step, so after the loop it reflects only the
                // last step.
                didDisableCyberkey = configureWith.StartsWith("DISABLE");
                var result = this.configure(configureWith, plan.PlanAccountId);
                didDisableCyberkey = didDisableCyberkey || result.IsDisabled;
                // A disabled key with more steps left gets the disabled message, then a 1.5 s
                // pause. For example, with codes DISABLE_MISSION then ISSUE, the pause comes after
                // step 0 and step 1 still runs.
                if (didDisableCyberkey && stepNum < plan.PlanCodes.Length - 1) {
                    this.stopBeingInspected(didDisableCyberkey);
                    workerContext.CheckCancel(1500);
                }
            }

            wui.wrkProgress(Nordevel.I18N._T("optimize.key.memory"), "");
            System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
            sw.Start();
            // Storage cleanup is timed only for the support log.
            keyClient.CleanUpStorage();
            Nordevel.SupportLog.log("StorageGC took " + sw.ElapsedMilliseconds + "ms", true, false);
            // Ends the inspection and shows the disabled or success message, using the last step's
            // result.
            this.stopBeingInspected(didDisableCyberkey);
        }

        /// <summary>
        /// Does nothing unless the key has a comm password and is still locked. It tries a
        /// server-signed unlock first and erases the key's passwords as a fallback.
        /// </summary>
        private void unlockWifiOrBluetooth() {
            BasicInfo ds = keyClient.GetBasicInfo();
            if (ds.HasCommPassword && !ds.IsUnlocked) {
                Nordevel.SupportLog.log("unlock-cyberkey", true, false);
                byte[] challenge = keyClient.GetUnlockChallenge();
                // The first 4 bytes of the challenge must equal the key's serial bytes before the
                // challenge is sent to the server.
                if (!System.Linq.Enumerable.SequenceEqual(ByteConverter.Slice(challenge, 0, 4), device.GetSerialBytes()))
                    throw new System.Exception("incorrect key serial in auth challenge");
                byte[] unlockResult = null;
                try {
                    // HTTP 404 means the server has no unlock call, and it leads to the erase
                    // fallback. Any other HTTP failure propagates.
                    unlockResult = srv.UnlockCyberKey(challenge);
                } catch (HttpStatusException httpEx) {
                    if(httpEx.HttpStatus != 404) throw;
                    Nordevel.SupportLog.log("Server too old for 'unlockCyberKey'", true, false);
                }
                bool unlocked = false;
                if(unlockResult != null) {
                    try {
                        keyClient.UnlockKey(unlockResult);
                        unlocked = true;
                    } catch (KeyScriptException r) {
                        // Key error code 119 from UnlockKey leads to the erase fallback. Every
                        // other key error propagates.
                        if (r.Code != 119) throw;
                    }
                }
                if (!unlocked) {
                    Nordevel.SupportLog.log(
                        "Cyberkey has unknown comm-password. Erasing passwords to unlock the key.",
                        true, false);
                    // Erasing passwords runs when the server gave no answer or the key rejected
                    // it.
                    keyClient.ErasePasswords(this.authenticationCacheSlotForInspection);
                }
            }
        }

        private void doReadKeySyslog() {
            var wui = workerContext.getWUI();
            wui.wrkProgress(Nordevel.I18N._T("readingKeySyslog"), "");

            // Each new line of the log is indented, so the block stands out inside the support
            // log.
            string data = keyClient.ReadSyslog().Replace("\n", "\r\n    ");

            Nordevel.SupportLog.log("--- CyberKey syslog " + device.ToSerialString('K') + " v" + device.GetVersionString() + " PID " + device.ProductId + " --- ", true, false);
            Nordevel.SupportLog.log(data, true, false);
            Nordevel.SupportLog.log("--- END syslog ---", true, false);

            // Clearing the flag makes the next inspection a normal one.
            wui.clearSettingsFromUIFlag("captureKeySyslog");
            wui.wrkShowInfo(Nordevel.I18N._T("readingKeySyslog.done"));
            // Returns on a PrimaryValue event, or throws CanceledException after 5 s. Either way,
            // no plan step follows.
            this.WaitFor(Category.PrimaryValue);
        }

        private string promptForPin(string pinMessage, string prevValue) {
            // Asks for 4 to 8 digits, pre-filled with prevValue, and blocks in WaitFor until
            // digits arrive.
            workerContext.getWUI().wrkPromptForDigits(pinMessage, prevValue, 4, 8, null, true, "");
            return this.WaitFor(Category.DigitsEntered).Code;
        }

        private void askSetNewPin(KeyInfo cmdInfo) {
            var newPin = "";
            // Repeats until the confirmation equals the new PIN. After a mismatch the new-PIN
            // prompt is pre-filled with the rejected confirmation. newPin starts as "" and
            // confirmation as null, so at least one pair of prompts always runs.
            for (string confirmation = null; newPin != confirmation; newPin =
                   this.promptForPin(Nordevel.I18N._T("please.create.a.new.digit.pin"), confirmation),
                   confirmation = this.promptForPin(Nordevel.I18N._T("confirm.your.new.pin"), null)) {
            }
            // The server stores the PIN only after both entries match.
            srv.CreatePin(cmdInfo.KeyId, newPin);
        }

        private void askVerifyPin(KeyInfo cmdInfo) {
            // Each retry pre-fills the prompt with the previous wrong entry.
            string entered_pin = null;
            var wui = workerContext.getWUI();
            wui.wrkProgress(Nordevel.I18N._T("verifying.pin"), cmdInfo.PersonName);
            do {
                // The delay is checked before every prompt. Any non-empty text from the server
                // ends verification with that text shown to the user.
                var delayText = srv.GetPinDelay(cmdInfo.PersonId);
                if (delayText != "") {
                    throw new UserFacingException(delayText);
                }
                entered_pin = this.promptForPin(Nordevel.I18N._T("please.enter.your.pin"), entered_pin);
            } while (!srv.VerifyPin(cmdInfo.KeyId, entered_pin));
            wui.wrkProgress(Nordevel.I18N._T("pin.verified"), "");
        }

        /// <summary>
        /// Upgrades key firmware when the server's cached target for this product id is newer. It
        /// then waits for the key to come back and rebuilds device and keyClient from the re-read
        /// id.
        /// </summary>
        private void updateKeyFirmware() {
            if (!serverInfo.FirmwareByProductId.ContainsKey(device.ProductId)) {
                Nordevel.SupportLog.log("WARNING: server has no firmware for key product #" + device.ProductId, true, false);
                return;
            }
            FirmwareVersion target = serverInfo.FirmwareByProductId[device.ProductId];
            // An equal or newer installed version skips the download entirely.
            if (device.CompareFirmware(target.Major, target.Minor) >= 0) {
                Nordevel.SupportLog.log("Key already has firmware >= " + target, true, false);
                return;
            }
            var wui = workerContext.getWUI();
            wui.wrkProgress(Nordevel.I18N._T("downloading.key.firmware.from.server"), "");
            byte[] image = srv.GetKeyFirmware(device.ProductId);
            string versionText = Nordevel.I18N._T("to", device.GetVersionString(), target.ToString());
            // The image must carry the product id at offset 32 and the target major and minor at
            // 128 and 129. The cast keeps only the low 8 bits of ProductId.
            if (image[32] != (byte)device.ProductId || image[128] != (byte)target.Major || image[129] != (byte)target.Minor) {
                throw new System.Exception("Server gave wrong firmware file");
            }
            wui.wrkProgress(Nordevel.I18N._T("upgrading.key.firmware"), versionText);
            int pos = 0;
            bool useSegments;
            // The first segmented write doubles as a feature test. If the key rejects it with
            // BadPacketException, the writes fall back to raw chunks starting again at offset 0.
            try {
                pos = keyClient.WriteFirmwarePart(image, 0);
                useSegments = true;
                Nordevel.SupportLog.log("Using SPT_WriteKeyFirmware", true, false);
            } catch (BadPacketException) {
                Nordevel.SupportLog.log("SPT_WriteKeyFirmware not supported", true, false);
                useSegments = false;
                pos = 0;
            }
            wui.wrkProgressIncrement(pos, image.Length);
            // Each write returns the next offset, and the loop ends once that reaches the image
            // length. Cancellation is checked between chunks.
            while (pos < image.Length) {
                workerContext.CheckCancel(0);
                if (useSegments) {
                    pos = keyClient.WriteFirmwarePart(image, pos);
                } else {
                    pos = keyClient.WriteRawChunk(image, pos);
                }
                wui.wrkProgressIncrement(pos, image.Length);
            }
            // Sources that reconnect after firmware are disconnected here and reconnected in the
            // wait loop below.
            bool reconnects = io.ReconnectsAfterFirmware();
            if (reconnects) {
                io.Disconnect();
            }
            wui.wrkProgress(Nordevel.I18N._T("applying.firmware"), "");
            wui.wrkProgressIncrement(0, 25);
            DeviceId upgraded = null;
            // There are up to 25 one-second waits. Reconnecting sources try Reconnect from the
            // 12th wait on, and others simply re-read the key id from the 19th. The loop stops as
            // soon as an id is read.
            for (int attempt = 0; attempt < 25 && upgraded == null; attempt++) {
                workerContext.CheckCancel(1000);
                wui.wrkProgressIncrement(attempt + 1, 25);
                if (reconnects && attempt > 10) {
                    if (((UsbSmartKey)io).Reconnect()) {
                        workerContext.CheckCancel(125);
                        upgraded = io.GetKeyId(true);
                    }
                } else if (attempt >= 18) {
                    upgraded = io.GetKeyId(true);
                }
            }
            wui.wrkProgressIncrement(25, 25);
            // The key must come back reporting exactly the target version. Both a higher version
            // and no answer count as failure.
            if (upgraded == null || upgraded.CompareFirmware(target.Major, target.Minor) != 0) {
                throw new UserFacingException(Nordevel.I18N._T("firmware.upgrade.failed"));
            }
            device = upgraded;
            wui.wrkShowInfo("Firmware upgrade complete");
            this.updateKeyInfo(null);
            workerContext.CheckCancel(1500);
            // A new key client is built for the upgraded id before any further exchange.
            keyClient = io.CreateKeyClient(device);
        }

        /// <summary>
        /// Radio firmware is stored under the product id times ten. For example, product id 114
        /// looks up 1140 in the server's firmware table.
        /// </summary>
        private void updateBluetoothRadioFirmware() {
            if (!device.HasUpdatableRadio()) {
                return;
            }
            int radioProductId = device.ProductId * 10;
            if (!serverInfo.FirmwareByProductId.ContainsKey(radioProductId)) {
                Nordevel.SupportLog.log("WARNING: server has no radio firmware for key product #" + device.ProductId, true, false);
                return;
            }
            // A radio version of 0.0 cannot be compared, so the update aborts instead of guessing.
            if (deviceState.RadioMajor == 0 && deviceState.RadioMinor == 0) {
                throw new System.Exception("blue4 radio version is unknown");
            }
            FirmwareVersion target = serverInfo.FirmwareByProductId[radioProductId];
            // A radio that already matches or exceeds the target is left alone.
            if (!target.IsNewerThan(deviceState.RadioMajor, deviceState.RadioMinor)) {
                return;
            }
            var wui = workerContext.getWUI();
            wui.wrkProgress(Nordevel.I18N._T("downloading.key.firmware.from.server"), "");
            byte[] image = srv.GetKeyFirmware(radioProductId);
            // The key is unlocked after the download and before the upload.
            this.unlockWifiOrBluetooth();
            string versionText = target.ToString();
            wui.wrkProgress(Nordevel.I18N._T("btfwupd.working", versionText), "");
            wui.wrkProgressIncrement(0, 100);
            keyClient.UploadRadioFirmware(image, new ProgressCallback(wui.wrkProgressIncrement));
            // After the upload there is a 250 ms pause, then 6 s before the first version check.
            System.Threading.Thread.Sleep(250);
            wui.wrkProgress(Nordevel.I18N._T("applying.firmware", versionText), "");
            System.Threading.Thread.Sleep(6000);
            // The radio version is polled up to six times, one second apart. The first exact match
            // returns. Otherwise the last reported version and the log tail are recorded and the
            // update fails.
            for (int attempt = 0; attempt < 6; attempt++) {
                deviceState = keyClient.GetBasicInfo();
                if (deviceState.RadioMajor == target.Major && deviceState.RadioMinor == target.Minor) {
                    return;
                }
                System.Threading.Thread.Sleep(1000);
            }
            Nordevel.SupportLog.log("BT radio update failed. Key reports version " + deviceState.RadioMajor + "." + deviceState.RadioMinor, true, false);
            Nordevel.SupportLog.log("SyslogTail:\r\n" + keyClient.ReadLastLines(8), true, false);
            throw new UserFacingException(Nordevel.I18N._T("btfwupd.failed"));
        }
        
        private void sendKeyScript(int currentSlot, int version, byte[] scriptBytes) {
            Nordevel.WorkerUpdateUI wui = workerContext.getWUI();
            int slot;
            // The new script goes into the slot not in use: current slot 2 writes to 1, and slots
            // 0 or 1 write to 2.
            if(currentSlot == 2) {
                slot = 1;
            } else {
                slot = 2;
            }
            string verstr = "v" + version;
            wui.wrkProgress(Nordevel.I18N._T("sending.key.script"), verstr);
            wui.wrkProgressIncrement(0, scriptBytes.Length);
            // The slot is prepared before the writes, and the write is closed, the slot run and
            // the script restarted afterwards, in that order.
            keyClient.PrepareScriptSlot(slot, true, this.authenticationCacheSlotForInspection);
            int pos = 0;
            while (pos < scriptBytes.Length) {
                workerContext.CheckCancel(0);
                // Each part write returns the next offset, and progress is drawn against the full
                // script length.
                pos = keyClient.WriteScriptPart(scriptBytes, pos);
                wui.wrkProgressIncrement(pos, scriptBytes.Length);
            }
            wui.wrkProgress(Nordevel.I18N._T("starting.key.script"), "");
            keyClient.EndScriptWrite();
            keyClient.RunScriptSlot(slot, this.authenticationCacheSlotForInspection);
            // After switching slots there is a one-second cancellable pause before the restart.
            workerContext.CheckCancel(1000);
            keyClient.RestartScript();
        }

        private void uploadWifiBundle() {
            // A null CRC, meaning the key reports no bundle, or one that differs from the server's
            // header CRC triggers a full erase and rewrite.
            byte[] current = keyClient.GetWifiBundleCrc();
            byte[] expected = serverInfo.WifiKeyVbunHeaderCrc;
            if (current == null || !System.Linq.Enumerable.SequenceEqual(current, expected)) {
                var wui = workerContext.getWUI();
                wui.wrkProgress(Nordevel.I18N._T("downloading.wifi.bundle"), "");
                byte[] bundle = srv.GetWifiKeyVbun();
                wui.wrkProgress(Nordevel.I18N._T("loading.wifi.bundle"), "");
                wui.wrkProgressIncrement(0, bundle.Length);
                keyClient.EraseWifiBundle();
                int pos = 0;
                while (pos < bundle.Length) {
                    // Parts are written until the returned offset reaches the bundle length. This
                    // loop has no cancellation check.
                    pos = keyClient.WriteWifiBundlePart(bundle, pos);
                    wui.wrkProgressIncrement(pos, bundle.Length);
                }
                keyClient.EndWifiBundleWrite();
            }
        }

        private void stopBeingInspected(bool disabled) {
            // The inspection ends on the key before its state is re-read, so the removable test
            // uses fresh data.
            keyClient.EndInspection();
            deviceState = keyClient.GetBasicInfo();
            // Removable only for a lithium key that is a wired key. The disabled message takes
            // precedence over both success messages.
            bool removable = deviceState.IsLithium && io.IsKeyWired();
            string msg;
            if (disabled) {
                msg = Nordevel.I18N._T("key.disabled");
            } else if (removable) {
                msg = Nordevel.I18N._T("success.you.may.remove.the.key.at.any.time");
            } else {
                msg = Nordevel.I18N._T("success.please.remove.key");
            }
            workerContext.getWUI().wrkKeyReady(msg, disabled);
            // The frame source stays enabled only when the key may be removed at any time, and the
            // LEDs switch to idle with the longer timeout.
            io.SetEnabled(removable);
            setLeds(false, 360);
        }

        /// <summary>
        /// Turns the key's raw request into method, path, headers and body. The body is read from
        /// the key in chunks until an empty chunk arrives.
        /// </summary>
        private RequestDescriptor parseRequest(byte[] raw_req) {
            RequestDescriptor hro = new RequestDescriptor();
            var str = System.Text.Encoding.ASCII.GetString(raw_req);
            string[] arr = str.Split('\n');
            var line = arr[0];
            // The first line must look like "METHOD target HTTP/1". For example, "POST events
            // HTTP/1.1" gives method POST and path "/events" after the slash is added.
            var mc = new System.Text.RegularExpressions.Regex("^([a-zA-Z]+) +([^ ]+) HTTP/1").Match(line);
            if (!mc.Success) {
                Nordevel.SupportLog.log(str, true, false);
                throw new System.Exception("Unable to parse request method and URI");
            }
            hro.method = mc.Groups[1].ToString();
            hro.Path = mc.Groups[2].ToString();
            if (!hro.Path.StartsWith("/")) hro.Path = "/" + hro.Path;
            for (int j = 1; j < arr.Length; j++) {
                line = arr[j];
                int ci = line.IndexOf(':');
                // Lines without a colon, or with it in column 0, are skipped. Names are
                // lower-cased and values trimmed, and a repeated name keeps its last value.
                if (ci > 0) {
                    string key = line.Substring(0, ci).ToLower();
                    string val = line.Substring(ci + 1).Trim();
                    // Length, host and connection headers are dropped, because the server client
                    // sets its own.
                    if (key != "content-length" && key != "host" && key != "connection")
                        hro.headers[key] = val;
                }
            }
            int totalBytesToRead = 0;
            // A declared file size turns on a progress bar for the body read. A non-numeric size
            // throws from ToInt32.
            if (hro.headers.ContainsKey("x-filesize")) {
                totalBytesToRead = System.Convert.ToInt32(hro.headers["x-filesize"]);
                if (hro.headers.ContainsKey("x-lockserial")) {
                    string lockSerial = hro.headers["x-lockserial"];
                    workerContext.getWUI().wrkProgress(Nordevel.I18N._T("reading.lock.download"), lockSerial);
                } else {
                    workerContext.getWUI().wrkProgress(Nordevel.I18N._T("reading.data.from.key"), null);
                }
                workerContext.getWUI().wrkProgressIncrement(0, totalBytesToRead);
            }
            System.IO.MemoryStream ms = new System.IO.MemoryStream(9216);
            int byteOffset = 0;
            while (true) {
                workerContext.CheckCancel(0);
                // The current offset is passed with each read, and an empty chunk ends the body,
                // so a request without a body reads once.
                byte[] chunk = keyClient.ReadRequestBody(byteOffset);
                if (chunk.Length == 0) break;
                ms.Write(chunk, 0, chunk.Length);
                byteOffset += chunk.Length;
                if (totalBytesToRead > 0) {
                    workerContext.getWUI().wrkProgressIncrement(byteOffset, totalBytesToRead);
                }
            }
            hro.data = ByteConverter.ToBytes(ms);
            return hro;
        }

        /// <summary>
        /// Sends the server's response head, then the body, to the key. The key may answer any body
        /// write with its next request, which ends the send early and is returned.
        /// </summary>
        private byte[] pushResponseToKeyAndReadNextRequest(RawHttpResponse hresp) {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(1024);
            sb.Append("HTTP/1.1 ");
            sb.Append(hresp.httpStatus);
            sb.Append(" ");
            sb.Append(hresp.httpStatusText);
            sb.Append("\r\n");
            sb.Append("content-length: ");
            // The length is always taken from the body bytes, and any content-length or connection
            // header from the server is skipped below.
            sb.Append(hresp.data.Length);
            sb.Append("\r\n");
            foreach (System.Collections.Generic.KeyValuePair<string, string> kv in hresp.headers) {
                var key = kv.Key.ToLower();
                if (key == "content-length" || key == "connection") continue;
                sb.Append(key);
                sb.Append(": ");
                sb.Append(kv.Value);
                sb.Append("\r\n");
            }
            sb.Append("\r\n");
            keyClient.SendResponseHead(sb.ToString());
            var wui = workerContext.getWUI();
            // The progress total adds one twentieth for the final exchange. For example, a
            // 4000-byte body gives a total of 4200 (4000 + 200).
            var totalBytesOut = hresp.data.Length + (hresp.data.Length / 20);
            wui.wrkProgressIncrement(0, totalBytesOut);
            int byteOffset = 0;
            byte[] outgoingBuffer = null;
            while (byteOffset < hresp.data.Length) {
                workerContext.CheckCancel(0);
                var sendBuf = hresp.data.Length - byteOffset;
                // Chunks are at most 2048 bytes, and the copy buffer is reallocated only when the
                // chunk size changes, normally just for the last piece.
                if (sendBuf > 2048) sendBuf = 2048;
                if (outgoingBuffer == null || outgoingBuffer.Length != sendBuf)
                    outgoingBuffer = new byte[sendBuf];
                System.Array.Copy(hresp.data, byteOffset, outgoingBuffer, 0, sendBuf);
                var readreq = keyClient.WriteResponseBody(outgoingBuffer, byteOffset);
                // A non-empty reply means the key has already sent its next request, so the
                // remaining body is not sent.
                if (readreq.Length != 0)
                    return readreq;
                byteOffset = byteOffset + sendBuf;
                wui.wrkProgressIncrement(byteOffset, totalBytesOut);
            }
            // The zero-length write marks the end of the body and returns whatever the key sends
            // next, with an empty reply ending the pass-through.
            var result = keyClient.WriteResponseBody(new byte[0], byteOffset);
            wui.wrkProgressIncrement(totalBytesOut, totalBytesOut);
            return result;
        }

        /// <summary>
        /// Returns the status text and the progress-bar text for a request. configure calls it once
        /// before the server call with a null response and once after with the response.
        /// </summary>
        private string[] formatStatusInfo(RequestDescriptor hro, RawHttpResponse hrpo) {
            string path = hro.Path;
            string bar = "";
            string res;
            if (path.EndsWith("/firmware")) {
                res = Nordevel.I18N._T("comparing.firmware");
            } else if (path.EndsWith("/banner")) {
                res = Nordevel.I18N._T("updating.banner");
            } else if (path.EndsWith("/events")) {
                // For the first /events request, the call without a response counts its events and
                // the call with one moves the counter to 1. Later /events requests add their
                // counts only on the call without a response.
                if (numEventExports == 0) {
                    if (hrpo == null) {
                        res = Nordevel.I18N._T("processing.events.and.preparing.key.configuration");
                        totalEventExports = this.countEvents(hro.data);
                        bar = Nordevel.I18N._T("audit.events", totalEventExports);
                    } else {
                        res = Nordevel.I18N._T("configuring.key");
                        numEventExports++;
                    }
                } else {
                    res = Nordevel.I18N._T("uploading.more.events");
                    if (hrpo == null) totalEventExports += this.countEvents(hro.data);
                    bar = Nordevel.I18N._T("audit.events.total", totalEventExports);
                }
            } else if (path.EndsWith("/fenmenex_time")) {
                res = Nordevel.I18N._T("checking.key.clock");
            } else if(path.EndsWith("/lockdownload") || path.EndsWith("/Gen2LockDownload")) {
                res = Nordevel.I18N._T("processing.lock.download");
                // For lock downloads, the bar shows the lock serial taken from the request body.
                bar = this.getLockSerialFromKeyEventBuffer(hro.data);
            } else {
                res = Nordevel.I18N._T("making.request");
            }
            return new string[] { res, bar };
        }

        /// <summary>
        /// Set up the Server object and key crypto information to be able to communicate with the key.
        /// </summary>
        internal void EnsureSession() {
            // Refreshes key state, footer and LEDs each time. The server client is created quietly
            // only when none exists yet, and status is reported on every call.
            deviceState = keyClient.GetBasicInfo();
            this.updateKeyInfo(null);
            setLeds(false, 360);

            if(srv == null) {
                var host = new ServerSession(workerContext, this);
                host.QuietMode = true;
                var comm = io.GetVersion();
                srv = host.CreateAuditClient(comm);
                serverInfo = srv.CachedServerInfo;
            }
            srv.ReportStatus(device, deviceState.BatteryVoltage);
        }

        private string getLockSerialFromKeyEventBuffer(byte[] buf) {
            // Bodies of 14 bytes or fewer give "?". Longer ones use bytes 4, 5, 6 and 8 as the
            // four serial bytes, prefixed with L.
            if (buf.Length > 14) {
                byte[] serialBytes = new byte[4];
                serialBytes[0] = buf[4];
                serialBytes[1] = buf[5];
                serialBytes[2] = buf[6];
                serialBytes[3] = buf[8];
                return "L" + ByteConverter.ToHex(serialBytes, false, -1, -1);
            } else {
                return "?";
            }
        }

        /// <summary>
        /// The event count is read from ConfigRecord.EventCount. A header that cannot be parsed is
        /// logged and counts as 0 rather than aborting the transfer.
        /// </summary>
        private int countEvents(byte[] data) {
            try {
                return new ConfigRecord(data).EventCount;
            } catch (System.Exception e) {
                Nordevel.SupportLog.log("Unable to parse event upload header!", true, false);
                Nordevel.SupportLog.log(e);
                return 0;
            }
        }

        /// <summary>
        /// Passes the key's requests (events, lock downloads, configuration) through to the server
        /// and pushes each server response back down to the key.
        /// </summary>
        private StatusFlags configure(string configure_with, int accountNumber) {
            StatusFlags result = new StatusFlags();
            workerContext.getWUI().wrkProgress(Nordevel.I18N._T("beginning.http.pass.through"), "");
            byte[] raw_req = keyClient.GetNextRequest();
            RequestDescriptor keyRequest;
            RawHttpResponse responseData;
            string confError = null;
            string bannerError = null;
            // Event counters start over for each pass-through, so the progress text covers only
            // this plan step.
            numEventExports = 0;
            totalEventExports = 0;

            // The key drives the loop: each pushed response returns its next request, and an empty
            // request ends the pass.
            while (raw_req.Length != 0) {
                keyRequest = this.parseRequest(raw_req);
                string[] stat = this.formatStatusInfo(keyRequest, null);
                workerContext.getWUI().wrkProgress(stat[0], stat[1]);
                // A banner header that starts with ERROR is logged. Only the first error of the
                // pass becomes the message thrown at the end.
                if (keyRequest.headers.ContainsKey("banner")) {
                    if (keyRequest.headers["banner"].StartsWith("ERROR")) {
                        bannerError = keyRequest.headers["banner"];
                        Nordevel.SupportLog.log("banner: " + bannerError, true, false);
                        if (confError == null)
                            confError = Nordevel.I18N._T("failed.to.configure.key.key.reported", new object[] { bannerError });
                    }
                }
                // Example: "/CyberAuditWeb/endpoint/x" becomes "/endpoint/x" before forwarding.
                if (keyRequest.Path.StartsWith("/CyberAuditWeb/endpoint/")) {
                    Nordevel.SupportLog.log("Removing invalid /CyberAuditWeb/ prefix", true, false);
                    keyRequest.Path = keyRequest.Path.Substring(
                        "/CyberAuditWeb".Length);
                }
                // Every forwarded request carries the plan step's configure-with value and the
                // account, overwriting any same-named headers from the key.
                keyRequest.headers["configurewith"] = configure_with;
                keyRequest.headers["account"] = accountNumber + "";
                // The log line joins the base URL with the path minus its leading slash.
                Nordevel.SupportLog.log("Pass-Through: " + keyRequest.method + " " + srv.GetBaseUrl() +
                    keyRequest.Path.Substring(1) + 
                    "  Content-Length " + keyRequest.data.Length + " bytes", true, false);
                responseData = null;
                // If ExecuteRequest throws, the finally block first tries to tell the key the
                // request failed. A failure of that notice is only logged, and the original
                // exception still propagates.
                try {
                    responseData = srv.ExecuteRequest(keyRequest);
                    workerContext.CheckCancel(0);
                } finally {
                    if (responseData == null) {
                        try {
                            keyClient.SendHttpFailure("NordeVel pass-through problem.");
                        } catch (System.Exception e) {
                            Nordevel.SupportLog.log("Unable to sendHttpFail: " + e.Message, true, false);
                        }
                    }
                }
                Nordevel.SupportLog.log("Response " + responseData.httpStatus + " " + responseData.httpStatusText +
                    " Content-Length " + responseData.data.Length + " bytes", true, false);
                // Non-200 responses record an error only if none exists yet. A 500 that carries an
                // error message notifies the key and aborts at once. Any other non-200 response is
                // still pushed to the key, and the pass goes on.
                if (responseData.httpStatus != 200) {
                    if (confError == null) {
                        if (responseData.httpStatus == 500) {
                            var errmsg = responseData.GetErrorMessage();
                            if (errmsg != null) {
                                keyClient.SendHttpFailure("error message from server");
                                throw new UserFacingException(errmsg);
                            }
                        }
                        string msg = "Server responded HTTP " + responseData.httpStatus + " " + responseData.httpStatusText;
                        bool logresp = true;
                        // Server error-code or error-message headers go into the log line and
                        // suppress the body text. Without them, a body under 500 characters is
                        // appended.
                        if (responseData.headers.ContainsKey("fenmenex_err_code")) {
                            msg += "; fenmenex_err_code=" + responseData.headers["fenmenex_err_code"];
                            logresp = false;
                        }
                        if (responseData.headers.ContainsKey("fenmenex_err_message")) {
                            msg += "; fenmenex_err_message=" + responseData.headers["fenmenex_err_message"];
                            logresp = false;
                        }
                        string respbody = responseData.GetText();
                        if (logresp && respbody != null && respbody.Length < 500) {
                            msg += ": " + respbody;
                        }
                        Nordevel.SupportLog.log(msg, true, false);
                        confError = Nordevel.I18N._T("failed.to.configure.key.web.service.responded.http.contact.your.system.administrator.or.technical.support", new object[] { responseData.httpStatus });
                    }
                }
                // Recieved a response from the server, so push it back to the key.
                stat = this.formatStatusInfo(keyRequest, responseData);
                workerContext.getWUI().wrkProgress(stat[0], stat[1]);
                raw_req = this.pushResponseToKeyAndReadNextRequest(responseData);
                // A telldisabled header on any response marks the step as having disabled the key.
                if (responseData.headers.ContainsKey("telldisabled")) {
                    result.IsDisabled = true;
                }
            }
            // A recorded banner or HTTP error fails the step only after the key has finished its
            // exchange.
            if (confError != null) throw new UserFacingException(confError);
            return result;
        }

        /// <summary>
        /// Keeps prompting, pre-filled with the last entry, until the server maps the entry to a
        /// key number.
        /// </summary>
        private string requestIssueOrMissionNumber() {
            string entered = null;
            string keyNumber = null;
            while (keyNumber == null) {
                workerContext.CheckCancel(0);
                entered = this.PromptForMissionNumber(entered);
                keyNumber = srv.FindKeyNumber(entered);
            }
            return keyNumber;
        }

        /// <summary>
        /// A PrimaryValue wait gives up after 5 s with CanceledException. A key that is gone throws
        /// AccessDeniedException unless GetSerialNumber() is 0. Events of other categories are
        /// handled and the wait goes on.
        /// </summary>
        public AppEvent WaitFor(Category category) {
            // Removal is checked before the first event poll. A device serial of 0 tolerates a
            // missing key instead of throwing.
            bool keyGone = io.GetKeyId(false) == null;
            bool expectsDisconnect = device.GetSerialNumber() == 0u;
            System.Diagnostics.Stopwatch sw = null;
            if (category == Category.PrimaryValue) {
                sw = new System.Diagnostics.Stopwatch();
                sw.Start();
            }
            while(true) {
                if (keyGone && !expectsDisconnect) {
                    throw new AccessDeniedException();
                }
                if (sw != null && sw.ElapsedMilliseconds > 5000) {
                    throw new CanceledException();
                }
                // A matching event is returned. Any other event is handled by the worker context,
                // and the wait continues.
                var sr = workerContext.CheckAppEvent(0);
                if (sr != null) {
                    if (sr.Type == category) return sr;
                    workerContext.HandleAppEvent(sr);
                }
                // Each round waits up to 50 ms for removal and stores the result, so a removal
                // surfaces on the next pass.
                keyGone = io.WaitForKeyRemoval(50);
            }
        }

        /// <summary>
        /// Only for enroller sources: the key serial must become readable within 10 s, polled every
        /// 500 ms, and must equal the current key id bytes.
        /// </summary>
        private void reconnectCoreForBluetoothCores() {
            if (io is EnrollerDevice) {
                workerContext.getWUI().wrkProgress(Nordevel.I18N._T("reconnectingToIRCyberKey"), "");
                var lpio = (EnrollerDevice)io;
                DeviceId k = lpio.GetKeyId(false);
                DeviceId kd = lpio.TryReadKeySerial();
                if(kd == null) {
                    var sw = new System.Diagnostics.Stopwatch();
                    sw.Start();
                    while(kd == null) {
                        workerContext.CheckCancel(500);
                        if(sw.ElapsedMilliseconds >= 10000) throw new AccessDeniedException();
                        kd = lpio.TryReadKeySerial();
                    }
                }
                if (!System.Linq.Enumerable.SequenceEqual(kd.GetBytes(), k.GetBytes())) {
                    Nordevel.SupportLog.log("key ID mismatch", true, false);
                    throw new AccessDeniedException();
                }
            }
        }

        public string PromptForMissionNumber(string str) {
            string promptMsg = Nordevel.I18N._T("please.enter.issue.or.mission.number");

            var wui = workerContext.getWUI();
            // The number prompt accepts 3 to 10 digits, pre-filled with the previous entry.
            wui.wrkPromptForDigits(promptMsg, str, 3, 10, null, false, "");
            return this.WaitFor(Category.DigitsEntered).Code;
        }

        /// <summary>
        /// Builds the footer text and battery gauge. An empty name falls back to the key number. A
        /// name lacking that number gets it in parentheses, for example "Van 7" becomes "Van 7 (N)"
        /// for key number N.
        /// </summary>
        private void updateKeyInfo(string keyName) {
            if(keyName == null) {
                keyName = "";
            }
            if(keyName == "") {
                keyName = issueOrMissionNumber;
            } else if (!keyName.Contains(issueOrMissionNumber)) {
                keyName += " (" + issueOrMissionNumber + ")";
            }
            keyName += System.Environment.NewLine;

            Nordevel.UIBatteryInfo rb = null;
            if(deviceState != null) {
                // Voltage arrives in millivolts and is shown with two decimals. For example, 3712
                // gives "3.71v", with the low note appended when the battery is low.
                float voltage = deviceState.BatteryVoltage/1000f; // In millivolts
                string voltageString = voltage.ToString("0.00");
                rb = new Nordevel.UIBatteryInfo();
                rb.percent = deviceState.GetBatteryPercent();
                rb.tooltipMessage = voltageString + "v";
                if (deviceState.IsBatteryLow) rb.tooltipMessage += " " + Nordevel.I18N._T("low");
            }

            string keyInfo = device.GetVersionString();
            if(deviceState != null) {
                // Radio major.minor is appended after a slash unless both are 0.
                if(deviceState.RadioMajor != 0 || deviceState.RadioMinor != 0) {
                    keyInfo += "/" + deviceState.RadioMajor + "." + deviceState.RadioMinor;
                }
            }

            string message = Nordevel.I18N._T("key_firmware_product", keyName, keyInfo, device.ProductId);
            var wui = workerContext.getWUI();
            wui.wrkUpdateFooter(message, rb);
        }

        private void clearCoreBluetoothUpdateRequest() {
            var wui = workerContext.getWUI();
            wui.clearSettingsFromUIFlag("forceBluetoothRadioFirmwareUpdate");
        }

        /// <summary>
        /// Offers the bundled radio image for old radio types. Key firmware must meet the minimum
        /// major version, and the user must confirm before anything is written.
        /// </summary>
        private void updateOldBluetoothRadio() {
            var wui = workerContext.getWUI();
            byte[] newFirmware = Nordevel.Properties.Resources.RN4871_v145;
            // The HasOldRadioC() type needs firmware 11 or later and the HasOldRadioD() type 6 or
            // later. The request flag is cleared when the update is refused, declined or done, so it
            // is not offered again.
            if (device.HasOldRadioC() && device.FirmwareMajor < 11) {
                this.clearCoreBluetoothUpdateRequest();
                throw new UserFacingException(Nordevel.I18N._T("btfwupd.keyFirmwareTooOld", 11 + ".0"));
            }
            if (device.HasOldRadioD() && device.FirmwareMajor < 6) {
                this.clearCoreBluetoothUpdateRequest();
                throw new UserFacingException(Nordevel.I18N._T("btfwupd.keyFirmwareTooOld", 6 + ".0"));
            }
            string msg = Nordevel.I18N._T("btfwupd.confirmUpdateRadio");
            wui.wrkShowConfirm(msg, Nordevel.I18N._T("upgrade"), Nordevel.I18N._T("no"));

            // Blocks until a confirmation event arrives, and a decline only clears the request
            // flag.
            bool update_confirmed = workerContext.WaitForAppEvent(Category.Confirmation).Confirmed;
            if (!update_confirmed) {
                this.clearCoreBluetoothUpdateRequest();
                return;
            }
            this.unlockWifiOrBluetooth();
            var target_version = "1.45";
            string statustxt = Nordevel.I18N._T("btfwupd.working", target_version);
            wui.wrkProgress(statustxt, "");
            wui.wrkProgressIncrement(0, 1);

            // The radio is stopped, put into update mode and checked for that mode before the
            // image is uploaded. It is then restarted and started again.
            keyClient.StopRadio();
            workerContext.CheckCancel(1000);
            keyClient.EnterRadioUpdateMode();
            keyClient.CheckRadioUpdateMode();
            workerContext.CheckCancel(0); // Check for user cancel

            keyClient.UploadRadioImage(newFirmware, new ProgressCallback(wui.wrkProgressIncrement));
            keyClient.RestartRadio();
            keyClient.StartRadio();

            this.clearCoreBluetoothUpdateRequest();
            wui.wrkProgressIncrement(1, 1);
            workerContext.CheckCancel(500); // Check for user cancel

            wui.wrkShowInfo(Nordevel.I18N._T("btfwupd.success"));

            // The success message stays up for a cancellable 3 s before Provision returns without
            // running the plan.
            workerContext.CheckCancel(3000);
        }
    }  
}
