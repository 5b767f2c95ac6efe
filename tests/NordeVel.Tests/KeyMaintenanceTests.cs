using System;
using System.IO;
using System.Linq;
using App.Server.Faults;
using Codec;
using NordeVel.Tests.Support;
using Xunit;

namespace NordeVel.Tests
{
    /// <summary>
    /// What KeyProvisioner updates on a key at the IR encoder (324): key firmware, radio firmware,
    /// key script, Wi-Fi bundle, syslog and the comm-password unlock, through the real KeyClient
    /// against the simulated key and the server stand-in. Each key has its own serial, since a
    /// simulated key keeps what was written on it for the run of the process; each is set to be
    /// disabled, which needs no PIN.
    /// </summary>
    [Collection("Worker")]
    public class KeyMaintenanceTests
    {
        /// <summary>
        /// The support log is shared by all tests and runs, so Run reads only what was appended
        /// during its own wait.
        /// </summary>
        private static readonly string SupportLogFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NordeVel", "support.log");

        /// <summary>
        /// Puts the key (its JSON fields) in front of the encoder; null takes it off.
        /// </summary>
        private static void Encoder(string key)
        {
            // The key fields are spliced into the key object as they are. A null key leaves the
            // "key" member out entirely, which takes the key off.
            Devices.Set("{ \"pid\": 324, \"serial\": \"1E000001\", \"state\": { \"version\": \"3.09\"" + (key == null ? "" : ", \"key\": { " + key + " }") + " } }");
        }

        /// <summary>
        /// Changes the server's "keyService" data, given as a JSON object whose members replace
        /// those there; every key named is set to be disabled.
        /// </summary>
        private static void Data(ServerStandIn server, string members, params string[] keys)
        {
            // The whole data file is read and rewritten.
            SimpleJson.JsonObject root = (SimpleJson.JsonObject)SimpleJson.SimpleJson.DeserializeObject(File.ReadAllText(server.DataFile));
            SimpleJson.JsonObject ks = (SimpleJson.JsonObject)root["keyService"];
            foreach (var member in (SimpleJson.JsonObject)SimpleJson.SimpleJson.DeserializeObject(members))
            {
                // A member given replaces the member of the same name whole; it is not merged, so
                // a keyFirmware given drops every product not listed.
                ks[member.Key] = member.Value;
            }
            // Server key names carry a K before the serial the encoder reports. A call without
            // keys leaves earlier plans in place.
            foreach (string key in keys)
            {
                ((SimpleJson.JsonObject)ks["keys"])[key] = new SimpleJson.JsonObject { { "plan", "DISABLE" } };
            }
            File.WriteAllText(server.DataFile, SimpleJson.SimpleJson.SerializeObject(root));
        }

        /// <summary>
        /// A started worker whose confirmations are answered yes.
        /// </summary>
        private static ScriptedUI Start(ServerStandIn server)
        {
            // Credentials stored by an earlier test are forgotten, so each worker starts from the
            // issue password set below.
            Devices.ForgetCredentials();
            ScriptedUI ui = new ScriptedUI();
            ui.Settings.ServerURL = server.Url;
            ui.Settings.issuePassword = "12345678";
            // Only confirmations are answered; any other prompt gets no answer.
            ui.Answer = line => line.StartsWith("confirm: ") ? ScriptedUI.Confirm(true) : null;
            ui.Start();
            return ui;
        }

        /// <summary>
        /// This matches text anywhere in a line, not just at its start.
        /// </summary>
        private static int Count(ScriptedUI ui, string text)
        {
            return ui.Lines.Count(l => l.Contains(text));
        }

        /// <summary>
        /// Puts the key in front of the encoder and waits for the given number of UI lines with
        /// text (counted over the whole run); returns the support log written meanwhile.
        /// </summary>
        private static string Run(ScriptedUI ui, string key, string text, int count = 1, int timeoutMs = 40000)
        {
            // If the log does not exist yet, reading starts at 0 and takes the whole log written
            // during the run.
            long start = File.Exists(SupportLogFile) ? new FileInfo(SupportLogFile).Length : 0;
            Encoder(key);
            System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
            // Lines are counted over the whole run, so callers pass running totals, such as 2 for
            // the second key reaching Disabled.
            while (Count(ui, text) < count && watch.ElapsedMilliseconds < timeoutMs)
            {
                System.Threading.Thread.Sleep(100);
            }
            Assert.True(Count(ui, text) >= count, "no UI line \"" + text + "\":\n" + string.Join("\n", ui.Lines));
            // ReadWrite sharing lets the file open while the worker still holds it open for
            // writing.
            using (FileStream log = new FileStream(SupportLogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                log.Position = start;
                return new StreamReader(log).ReadToEnd();
            }
        }

        /// <summary>
        /// Takes the key off (dismissing the error shown, if any) and waits for the next one to be
        /// asked for.
        /// </summary>
        private static void TakeKeyOff(ScriptedUI ui, bool dismissError = false)
        {
            // Prompts already shown are counted, so the wait is for a new one.
            int before = Count(ui, "info: Please insert a key.");
            Encoder(null);
            // The error is dismissed after the key is off, as a user would after taking it away.
            if (dismissError)
            {
                ui.Worker.PostEvent(Category.ErrorDismissed);
            }
            System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
            while (Count(ui, "info: Please insert a key.") == before && watch.ElapsedMilliseconds < 20000)
            {
                System.Threading.Thread.Sleep(100);
            }
            Assert.True(Count(ui, "info: Please insert a key.") > before, string.Join("\n", ui.Lines));
        }

        private const string Disabled = "keyReady: The key is disabled.|True";

        [Fact]
        public void NewerKeyFirmwareIsWrittenInSegmentsOrElseRawChunksAndTheKeyComesBackAtTheTarget()
        {
            using (ServerStandIn server = new ServerStandIn())
            {
                // Both keys report 12.03, older than the offered [12, 4].
                Data(server, "{ \"keyFirmware\": { \"p115\": [12, 4] } }", "K4B000901", "K4B000902");
                ScriptedUI ui = Start(server);
                try
                {
                    // Writing the firmware can take longer than the default wait.
                    string log = Run(ui, "\"serial\": \"4B000901\", \"product\": 115", Disabled, 1, 60000);
                    Assert.True(ui.Saw("progress: Upgrading the key firmware...|12.03 to 12.4"));
                    Assert.True(ui.Saw("increment: 4096|4096"));
                    Assert.True(ui.Saw("info: Firmware upgrade complete"));
                    // The target [12, 4] shows as "12.4" in the progress line and as "12.04" in
                    // the footer.
                    Assert.Contains("Firmware 12.04, product 115", ui.Lines.Last(l => l.StartsWith("footer: K4B000901")));
                    Assert.Contains("Using SPT_WriteKeyFirmware", log);

                    TakeKeyOff(ui);
                    // With segments off, the key rejects SPT_WriteKeyFirmware and the upgrade
                    // falls back to raw chunks. A count of 2 includes the first key's line.
                    log = Run(ui, "\"serial\": \"4B000902\", \"product\": 115, \"segments\": false", Disabled, 2, 60000);
                    Assert.Contains("SPT_WriteKeyFirmware not supported", log);
                    Assert.Equal(2, Count(ui, "info: Firmware upgrade complete"));
                }
                finally
                {
                    ui.Stop();
                    Devices.None();
                }
            }
        }

        [Fact]
        public void FirmwareVersionsCompareMajorFirstAndAnImageOfAnotherVersionIsRefused()
        {
            // The minor number compares as a number, so 1.10 is newer than 1.9, and an equal
            // version is not newer.
            Assert.True(new FirmwareVersion(2, 0).IsNewerThan(1, 9));
            Assert.True(new FirmwareVersion(1, 10).IsNewerThan(1, 9));
            Assert.False(new FirmwareVersion(1, 9).IsNewerThan(1, 9));
            Assert.False(new FirmwareVersion(1, 9).IsNewerThan(2, 0));
            using (ServerStandIn server = new ServerStandIn())
            {
                // The server offers 12.4 but serves a 12.5 image, which is refused before any
                // upgrade progress is shown.
                Data(server, "{ \"keyFirmware\": { \"p115\": [12, 4] }, \"keyFirmwareFiles\": { \"p115\": [12, 5] } }", "K4B000903");
                ScriptedUI ui = Start(server);
                try
                {
                    Run(ui, "\"serial\": \"4B000903\", \"product\": 115", "error: Exception: Server gave wrong firmware file");
                    Assert.False(ui.Saw("progress: Upgrading the key firmware..."));
                }
                finally
                {
                    ui.Stop();
                    Devices.None();
                }
            }
        }

        [Fact]
        public void ANewerKeyScriptGoesToTheSlotNotInUseAndIsStarted()
        {
            using (ServerStandIn server = new ServerStandIn())
            {
                Data(server, "{ \"keyScript\": 8 }", "K4B000904");
                ScriptedUI ui = Start(server);
                try
                {
                    Run(ui, "\"serial\": \"4B000904\"", Disabled);
                    Assert.True(ui.Saw("progress: Sending the key script...|v8"));
                    Assert.True(ui.Saw("progress: Starting the key script..."));

                    // The script now runs from slot 2, so the next one goes to slot 1.
                    TakeKeyOff(ui);
                    // No keys are named here, so K4B000904 keeps its plan.
                    Data(server, "{ \"keyScript\": 9 }");
                    string log = Run(ui, "\"serial\": \"4B000904\"", Disabled, 2);
                    // The key reports the running v8 from slot 2, so v9 has to go to slot 1.
                    Assert.Contains("Script Ver 8; bytecode fnum 2;", log);
                    Assert.True(ui.Saw("progress: Sending the key script...|v9"));

                    TakeKeyOff(ui);
                    // The key already runs v9, so nothing is sent; the send count stays at 2 over
                    // the run.
                    log = Run(ui, "\"serial\": \"4B000904\"", Disabled, 3);
                    Assert.Contains("Script Ver 9; bytecode fnum 1;", log);
                    Assert.Equal(2, Count(ui, "progress: Sending the key script..."));
                }
                finally
                {
                    ui.Stop();
                    Devices.None();
                }
            }
        }

        [Fact]
        public void WithAServerTooOldToCheckScriptsTheCachedOneIsSentOnlyWhenItDiffers()
        {
            using (ServerStandIn server = new ServerStandIn())
            {
                Data(server, "{ \"missing\": [\"checkKeyScript\"] }", "K4B000905", "K4B000906", "K4B000907");
                ScriptedUI ui = Start(server);
                try
                {
                    // The key holds script 6, and the server's cached script is v7.
                    Run(ui, "\"serial\": \"4B000905\", \"script\": 6", Disabled);
                    Assert.True(ui.Saw("progress: Downloading the key script...|v7"));
                    Assert.True(ui.Saw("progress: Sending the key script...|v7"));

                    TakeKeyOff(ui);
                    Run(ui, "\"serial\": \"4B000905\", \"script\": 6", Disabled, 2);
                    // The second sync downloads nothing.
                    Assert.Equal(1, Count(ui, "progress: Downloading the key script..."));

                    TakeKeyOff(ui);
                    Run(ui, "\"serial\": \"4B000906\", \"product\": 118", "error: Your server needs to be upgraded before it can support this type of key.");

                    TakeKeyOff(ui, true);
                    Run(ui, "\"serial\": \"4B000907\", \"thirdPartyScript\": true", "error: This key has an unsupported third-party script.");
                }
                finally
                {
                    ui.Stop();
                    Devices.None();
                }
            }
        }

        [Fact]
        public void AWifiKeyGetsTheServersBundleWhenItsHeaderDiffers()
        {
            using (ServerStandIn server = new ServerStandIn())
            {
                Data(server, "{}", "K4B000908");
                ScriptedUI ui = Start(server);
                try
                {
                    // Product 114 is a Wi-Fi key; its bundle header 2 differs from the server's.
                    Run(ui, "\"serial\": \"4B000908\", \"product\": 114, \"wifiBundle\": 2", Disabled);
                    Assert.True(ui.Saw("progress: Downloading the Wi-Fi bundle..."));
                    Assert.True(ui.Saw("increment: 6032|6032"));

                    TakeKeyOff(ui);
                    Run(ui, "\"serial\": \"4B000908\", \"product\": 114, \"wifiBundle\": 2", Disabled, 2);
                    // After the first load the headers match, so the bundle is loaded once.
                    Assert.Equal(1, Count(ui, "progress: Loading the Wi-Fi bundle onto the key..."));
                }
                finally
                {
                    ui.Stop();
                    Devices.None();
                }
            }
        }

        [Fact]
        public void ANewerRadioImageIsUploadedAfterTheUnlockAndTheKeyReportsItsVersion()
        {
            using (ServerStandIn server = new ServerStandIn())
            {
                Data(server, "{ \"keyFirmware\": { \"p1120\": [1, 3] } }", "K4B000909");
                ScriptedUI ui = Start(server);
                try
                {
                    // The key has radio 1.2 with 1.3 offered. commPassword lets the unlock succeed
                    // before the upload.
                    Run(ui, "\"serial\": \"4B000909\", \"features\": 1, \"radio\": \"1.2\", \"commPassword\": \"stand-in\"", Disabled);
                    Assert.True(ui.Saw("progress: Updating the Bluetooth radio firmware to version 1.3...|"));
                    Assert.True(ui.Saw("progress: Applying firmware 1.3|"));
                    Assert.True(ui.Saw("increment: 4096|4096"));
                    Assert.Contains("Firmware 12.03/1.3, product 112", ui.Lines.Last(l => l.StartsWith("footer: K4B000909")));
                }
                finally
                {
                    ui.Stop();
                    Devices.None();
                }
            }
        }

        [Fact]
        public void TheForcedRadioUpdateSendsTheBundledImageOnceConfirmedOrNamesTheKeyFirmwareNeeded()
        {
            using (ServerStandIn server = new ServerStandIn())
            {
                Data(server, "{}", "K4B00090A", "K4B00090B");
                ScriptedUI ui = Start(server);
                try
                {
                    ui.Settings.forceBluetoothRadioFirmwareUpdate = true;
                    // A forced update ends with this info line, not a ready key.
                    Run(ui, "\"serial\": \"4B00090A\", \"features\": 2, \"radio\": \"1.33\", \"commPassword\": \"stand-in\"", "info: The Bluetooth radio firmware was updated.");
                    Assert.True(ui.Saw("confirm: Update the Bluetooth radio firmware of this key?"));
                    Assert.True(ui.Saw("clearFlag: forceBluetoothRadioFirmwareUpdate"));
                    Assert.False(ui.Saw("keyReady:"));

                    TakeKeyOff(ui);
                    // Without the forced flag, the key now reports radio 1.45, from the forced
                    // update above.
                    Run(ui, "\"serial\": \"4B00090A\", \"features\": 2, \"radio\": \"1.33\"", Disabled);
                    Assert.Contains("Firmware 12.03/1.45, product 112", ui.Lines.Last(l => l.StartsWith("footer: K4B00090A")));

                    TakeKeyOff(ui);
                    // The flag was cleared by the forced update, so it is set again for this key.
                    ui.Settings.forceBluetoothRadioFirmwareUpdate = true;
                    Run(ui, "\"serial\": \"4B00090B\", \"features\": 2, \"firmware\": \"10.9\"", "error: The key firmware must be version 11.0 or later to update the Bluetooth radio.");
                    // The flag is cleared even when the update is refused.
                    Assert.False(ui.Settings.forceBluetoothRadioFirmwareUpdate);
                }
                finally
                {
                    ui.Stop();
                    Devices.None();
                }
            }
        }

        [Fact]
        public void CapturingTheSyslogWritesItToTheSupportLogWithoutTheServer()
        {
            using (ServerStandIn server = new ServerStandIn())
            {
                ScriptedUI ui = Start(server);
                try
                {
                    ui.Settings.captureKeySyslog = true;
                    string log = Run(ui, "\"serial\": \"4B00090C\"", "info: The key syslog was written to the support log.");
                    // With no product given, the simulated key reports PID 112 and firmware 12.03.
                    Assert.Contains("--- CyberKey syslog K4B00090C v12.03 PID 112 ---", log);
                    Assert.Contains(" boot, firmware 12.03", log);
                    Assert.True(ui.Saw("clearFlag: captureKeySyslog"));
                    // The key stays in front of the encoder: it is left alone until taken off.
                    ui.WaitFor("info: Please remove the key.", 10000);
                    // A single inspection after this pause shows that the key is not inspected
                    // again while it stays in front of the encoder.
                    System.Threading.Thread.Sleep(1500);
                    Assert.Equal(1, Count(ui, "progress: Inspecting the key..."));
                    // The syslog capture makes no calls to the server's endpoints.
                    Assert.DoesNotContain(server.Log, l => l.Contains("/endpoint/"));
                }
                finally
                {
                    ui.Stop();
                    Devices.None();
                }
            }
        }

        [Fact]
        public void TheServerAnswersTheUnlockChallengeElseTheKeysPasswordsAreErased()
        {
            using (ServerStandIn server = new ServerStandIn())
            {
                Data(server, "{}", "K4B00090D", "K4B00090E");
                ScriptedUI ui = Start(server);
                try
                {
                    string log = Run(ui, "\"serial\": \"4B00090D\", \"commPassword\": \"stand-in\"", Disabled);
                    Assert.Contains("unlock-cyberkey", log);
                    Assert.DoesNotContain("Erasing passwords", log);

                    TakeKeyOff(ui);
                    log = Run(ui, "\"serial\": \"4B00090E\", \"commPassword\": \"another\"", Disabled, 2);
                    Assert.Contains("Erasing passwords", log);

                    TakeKeyOff(ui);
                    // Without unlockCyberkey, even the key that unlocked above falls back to
                    // erasing its passwords.
                    Data(server, "{ \"missing\": [\"unlockCyberkey\"] }");
                    log = Run(ui, "\"serial\": \"4B00090D\", \"commPassword\": \"stand-in\"", Disabled, 3);
                    Assert.Contains("Server too old for 'unlockCyberKey'", log);
                    Assert.Contains("Erasing passwords", log);
                }
                finally
                {
                    ui.Stop();
                    Devices.None();
                }
            }
        }
    }
}
