using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using App.Credentials;
using App.Server.Faults;
using Codec;
using Nordevel;
using NordeVel.Tests.Support;
using Xunit;
using FobReply = App.Server.Faults.ServerResponse;

namespace NordeVel.Tests
{
    /// <summary>
    /// The enroller's fob sync (front and rear reader) and battery-lock setup through UsbWorker (the
    /// 380 with a fob or lock in front, the server stand-in's fobs and battlocks), and the fob
    /// server's replies.
    /// </summary>
    [Collection("Worker")]
    public class FobSyncTests
    {
        /// <summary>
        /// The state text is spliced into the device JSON as it is, so it must itself be a JSON
        /// object; "{}" leaves the enroller with nothing in front of it.
        /// </summary>
        private static void Enroller(string state)
        {
            Devices.Set("{ \"pid\": 380, \"serial\": \"0A1B2C3D\", \"state\": " + state + " }");
        }

        /// <summary>
        /// An issued client at the enroller's ready screen; login-number prompts get the numbers
        /// given, in turn, and every confirmation is accepted.
        /// </summary>
        private static ScriptedUI AtReady(ServerStandIn server, params string[] logins)
        {
            Enroller("{}");
            ScriptedUI ui = new ScriptedUI();
            ui.Settings.ServerURL = server.Url;
            Queue<string> numbers = new Queue<string>(logins);
            // Login-number prompts take the given numbers in order, and one more prompt than
            // numbers makes Dequeue throw. Any other digits prompt gets 12345678, and lines
            // matching nothing get no answer.
            ui.Answer = line => line.StartsWith("digits: Enter your login number.") ? ScriptedUI.Digits(numbers.Dequeue())
                : line.StartsWith("digits") ? ScriptedUI.Digits("12345678")
                : line.StartsWith("confirm") ? ScriptedUI.Confirm(true) : null;
            ui.Start();
            ui.WaitFor("generic: Ready. Present", 40000);
            // The worker drops the events that come while it starts waiting.
            Thread.Sleep(500);
            return ui;
        }

        /// <summary>
        /// Takes what is in front of the enroller away (or takes the step given) and waits for the
        /// ready screen that follows.
        /// </summary>
        private static void TakeAway(ScriptedUI ui, Action step = null)
        {
            // Ready screens already shown are counted first, so the loop waits for a new one and
            // not the screen that is still up.
            int ready = ui.Lines.Count(l => l.StartsWith("generic: Ready. Present"));
            (step ?? (() => Enroller("{}")))();
            Stopwatch watch = Stopwatch.StartNew();
            while (ui.Lines.Count(l => l.StartsWith("generic: Ready. Present")) == ready)
            {
                Assert.True(watch.ElapsedMilliseconds < 20000, "no ready screen:\n" + string.Join("\n", ui.Lines));
                Thread.Sleep(50);
            }
            // As after AtReady, this gives the worker time to start waiting, so the next device
            // state is not dropped.
            Thread.Sleep(500);
        }

        /// <summary>
        /// The server stand-in, its data edited: each text given replaced by the one after it.
        /// </summary>
        private static ServerStandIn Server(params string[] edits)
        {
            return new ServerStandIn(file =>
            {
                // Edits come in pairs (old, new), and an odd count throws on edits[i + 1]. Each
                // pair applies to the result of the pair before it and replaces every occurrence.
                // A text that matches nothing leaves the file unchanged without failing.
                for (int i = 0; i < edits.Length; i += 2)
                {
                    File.WriteAllText(file, File.ReadAllText(file).Replace(edits[i], edits[i + 1]));
                }
            });
        }

        [Fact]
        public void AKnownFobAtTheRearHasItsEventsUploadedAndClearedItsClockSetItsConfigurationWrittenAndItsDetailsShown()
        {
            using (ServerStandIn server = Server())
            {
                ScriptedUI ui = AtReady(server);
                try
                {
                    // The same fob text is used for both presentations, so the second one is the
                    // same fob with its events and configuration already handled.
                    string fob = "\"fob\": { \"serial\": \"5A000001\", \"reader\": \"rear\", \"label\": \"Ann's fob\", \"events\": 3 }";
                    Enroller("{ " + fob + ", \"rear\": 1 }");
                    ui.WaitFor("fob: Ann's fob|issued to Ann Example|3 events uploaded (3 in all)|2.95");
                    server.WaitForLog("fob 5A000001 holds config 7");
                    Assert.True(ui.Saw("progress: Setting the fob clock..."));
                    TakeAway(ui);
                    // Only the rear count differs from the first presentation.
                    Enroller("{ " + fob + ", \"rear\": 2 }");
                    // The first sync cleared the events, so none are uploaded now, while the total
                    // stays at 3.
                    ui.WaitFor("fob: Ann's fob|issued to Ann Example|0 events uploaded (3 in all)|2.95");
                    // Config 7 is written once, because the second sync finds the fob already
                    // holding it.
                    Assert.Single(server.Log, l => l.Contains("holds config"));
                }
                finally
                {
                    ui.Stop();
                }
            }
        }

        [Fact]
        public void AFobWhoseStatusReportIsRefusedKeepsItsEventsForTheNextSync()
        {
            using (ServerStandIn server = Server("\"known\": [", "\"known\": [ { \"id\": \"5A00000D\", \"holder\": \"Fay Example\", \"configId\": 0, \"refuseStatus\": \"Try again later.\" },"))
            {
                ScriptedUI ui = AtReady(server);
                try
                {
                    string fob = "\"fob\": { \"serial\": \"5A00000D\", \"events\": 3 }";
                    Enroller("{ " + fob + ", \"front\": 1 }");
                    ui.WaitFor("error: Try again later.");
                    // Here the error has to be dismissed to get back to the ready screen.
                    TakeAway(ui, () => ui.Worker.PostEvent(Category.ErrorDismissed));
                    // The refuseStatus member is removed together with its leading comma, so the
                    // entry stays valid JSON and the next report is accepted.
                    File.WriteAllText(server.DataFile, System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(server.DataFile), ",\\s*\"refuseStatus\":\\s*\"[^\"]*\"", ""));
                    Enroller("{ " + fob + ", \"front\": 2 }");
                    // All 3 events are uploaded now, so the refused report did not clear them from
                    // the fob.
                    ui.WaitFor("fob: Fob|issued to Fay Example|3 events uploaded (3 in all)|2.95");
                }
                finally
                {
                    ui.Stop();
                }
            }
        }

        [Fact]
        public void AKnownFobOfAnotherSystemIsOpenedWithItsOldCodeAndTakenOver()
        {
            // The same code object is given to the server entry as oldAccessCode and to the fob as
            // its accessCode, so the two match.
            string code = "{ \"key\": \"AQI=\", \"value\": \"AwQ=\" }";
            using (ServerStandIn server = Server("\"known\": [", "\"known\": [ { \"id\": \"5A000003\", \"holder\": \"Ben Example\", \"configId\": 0, \"oldAccessCode\": " + code + " },"))
            {
                ScriptedUI ui = AtReady(server);
                try
                {
                    string fob = "\"fob\": { \"serial\": \"5A000003\", \"otherSystem\": true, \"accessCode\": " + code + " }";
                    Enroller("{ " + fob + ", \"front\": 1 }");
                    ui.WaitFor("fob: Fob|issued to Ben Example|2 events uploaded (2 in all)|2.95");
                    server.WaitForLog("fob 5A000003 holds config 7");
                    TakeAway(ui);
                    Enroller("{ " + fob + ", \"front\": 2 }");
                    ui.WaitFor("fob: Fob|issued to Ben Example|0 events uploaded (2 in all)|2.95");
                    // Later syncs find the fob taken over and do not write the configuration
                    // again.
                    Assert.Single(server.Log, l => l.Contains("holds config"));
                }
                finally
                {
                    ui.Stop();
                }
            }
        }

        [Fact]
        public void AKnownFobOfAnotherSystemWithoutAnOldCodeIsClearedAndTakenOver()
        {
            // This entry has no oldAccessCode, which is what makes the fob be cleared rather than
            // opened.
            using (ServerStandIn server = Server("\"known\": [", "\"known\": [ { \"id\": \"5A00000B\", \"holder\": \"Eve Example\", \"configId\": 0 },"))
            {
                ScriptedUI ui = AtReady(server);
                try
                {
                    Enroller("{ \"fob\": { \"serial\": \"5A00000B\", \"otherSystem\": true }, \"front\": 1 }");
                    ui.WaitFor("fob: Fob|issued to Eve Example|2 events uploaded (2 in all)|2.95");
                    server.WaitForLog("fob 5A00000B holds config 7");
                }
                finally
                {
                    ui.Stop();
                }
            }
        }

        [Fact]
        public void AFobTheServerLacksIsAddedUnderALoginNumberAfterTheRefusalsOfAnUnknownOneAndOneWithoutPermission()
        {
            using (ServerStandIn server = Server())
            {
                // The order matters: 9999 is refused as unknown, 1002 as lacking permission, and
                // 1001 is accepted, so the fob is added for Ann Example.
                ScriptedUI ui = AtReady(server, "9999", "1002", "1001");
                try
                {
                    Enroller("{ \"fob\": { \"serial\": \"5A000099\" }, \"front\": 1 }");
                    ui.WaitFor("fob: Fob|issued to Ann Example|2 events uploaded (2 in all)|2.95");
                    Assert.True(ui.Saw("|This login number does not exist."));
                    Assert.True(ui.Saw("|This login number does not have permission for this."));
                    server.WaitForLog("fob 5A000099 added for Ann Example");
                    server.WaitForLog("fob 5A000099 holds config 7");
                }
                finally
                {
                    ui.Stop();
                }
            }
        }

        [Fact]
        public void AServerThatRefusesTheSyncHasItsMessageShown()
        {
            // Every "enabled": true in the data becomes false.
            using (ServerStandIn server = Server("\"enabled\": true", "\"enabled\": false"))
            {
                ScriptedUI ui = AtReady(server);
                try
                {
                    Enroller("{ \"fob\": { \"serial\": \"5A000001\" }, \"front\": 1 }");
                    ui.WaitFor("error: This account may not sync fobs.");
                }
                finally
                {
                    ui.Stop();
                }
            }
        }

        [Fact]
        public void AFirmwareTheServerOffersIsWrittenOnTheFobBeforeItIsSynced()
        {
            // Two edits: the offered firmware becomes 2.2, and every 5A000001 in the data becomes
            // 5A000002, so the known fob is the one presented.
            using (ServerStandIn server = Server("\"firmware\": \"2.1\"", "\"firmware\": \"2.2\"", "5A000001", "5A000002"))
            {
                ScriptedUI ui = AtReady(server);
                try
                {
                    Enroller("{ \"fob\": { \"serial\": \"5A000002\" }, \"front\": 1 }");
                    // Writing the firmware asks for the button press, and the longer wait covers
                    // the time until that prompt.
                    ui.WaitFor("confirm: Press the button on the fob to wake it up", 30000);
                    server.WaitForLog("fob 5A000002 firmware 2.01 upgraded to 2.2");
                    ui.WaitFor("fob: Fob|issued to Ann Example|");
                    // Last picks the footer shown after the upgrade, since an earlier one shows
                    // the fob before it.
                    Assert.StartsWith("footer: Fob F5A000002 detected\r\nFirmware 2.02, product 90", ui.Lines.Last(l => l.StartsWith("footer: Fob")));
                }
                finally
                {
                    ui.Stop();
                }
            }
        }

        [Fact]
        public void ABatteryLockAtTheFrontIsRegisteredAndSetUpAndLaterSyncedWithItsNewBattery()
        {
            using (ServerStandIn server = Server())
            {
                // 1002 is refused for adding locks before 1001 is accepted.
                ScriptedUI ui = AtReady(server, "1002", "1001");
                try
                {
                    Enroller("{ \"batteryLock\": { \"serial\": \"7B000001\", \"events\": 4, \"battery\": 2700 }, \"front\": 1 }");
                    ui.WaitFor("info: Lock L7B000001 is set up.");
                    Assert.True(ui.Saw("|Login number 1002 may not add locks."));
                    Assert.True(ui.Saw("increment: 9|9"));
                    server.WaitForLog("lock 7B000001: 4 events");
                    server.WaitForLog("lock 7B000001 verified");
                    TakeAway(ui);
                    Enroller("{ \"batteryLock\": { \"serial\": \"7B000001\", \"events\": 4, \"battery\": 3200 }, \"front\": 2 }");
                    ui.WaitFor("progress: Adjusting the lock clock...");
                    // The expected date is taken in UTC when this line runs.
                    ui.WaitFor("info: Lock L7B000001 is set up. Take it away from the enroller.\nBattery 3200 mV, 0 openings since the battery was changed on " + DateTime.UtcNow.ToString("yyyy-MM-dd"));
                    server.WaitForLog("lock 7B000001 has a new battery");
                    // The lock is verified once per presentation.
                    Assert.Equal(2, server.Log.Count(l => l.Contains("lock 7B000001 verified")));
                }
                finally
                {
                    ui.Stop();
                }
            }
        }

        [Fact]
        public void TheFobReplyIsReadAndAReplyThatIsNoJsonIsRefused()
        {
            // The reply carries two firmware images and one configuration file in slot 2; it has
            // no config_id.
            FobReply reply = new FobReply("{\"success\":true,\"firmware\":[{\"type\":\"radio\",\"data\":\"AQ==\"},{\"type\":\"fob\",\"data\":\"AgM=\"}],"
                + "\"config\":{\"files\":[{\"slot\":2,\"data\":\"BA==\"}]}}");
            Assert.True(reply.NeedsFirmwareUpgrade());
            Assert.Equal(new byte[] { 2, 3 }, reply.GetFirmware(FirmwareImage.Fob).GetData());
            // Slot numbers come back as bytes.
            Assert.Equal(new byte[] { 2 }, reply.GetConfigSlots());
            // An absent slot gives a file whose data is null, not a null file.
            Assert.Null(reply.GetConfigFile(5).GetData());
            // A reply without config_id gives -1.
            Assert.Equal(-1, reply.GetConfigId());
            // A body that is not JSON is refused when the reply is built, with the user-facing
            // parse message.
            UserFacingException error = Assert.Throws<UserFacingException>(() => new FobReply("<html>busy</html>"));
            Assert.Equal(I18N._T("cannotParseServerResponse"), error.Message);
        }

        /// <summary>
        /// A configuration without one of its parts is refused before anything is written.
        /// </summary>
        [Theory]
        [InlineData("\"system_code\":\"S\",\"access_code_key\":\"AQ==\",\"access_code_value\":\"Ag==\"}, \"want_reset\":false")]
        [InlineData("\"config_id\":7,\"access_code_key\":\"AQ==\",\"access_code_value\":\"Ag==\"}, \"want_reset\":false")]
        [InlineData("\"config_id\":7,\"system_code\":\"S\",\"access_code_key\":\"AQ==\",\"access_code_value\":\"Ag==\"}")]
        [InlineData("\"config_id\":7,\"system_code\":\"S\",\"access_code_value\":\"Ag==\"}, \"want_reset\":false")]
        public void AnIncompleteConfigurationIsRefused(string config)
        {
            ScriptedUI ui = new ScriptedUI();
            FobSyncWorker worker = new FobSyncWorker(new DesfireTransport(null, DesfireMode.Front), new UsbWorker(ui, "2.44.4.0"));
            FobInfo fob = new FobInfo(new DeviceId(new byte[] { 90, 2, 1, 0, 0x5A, 0, 0, 1 }, 0), "Fob", 2.95, 0, false);
            // The test closes the reply's outer object; each case closes the config object itself.
            FobConfigResult result = worker.ConfigureFob(new FobReply("{\"success\":true,\"config\":{" + config + "}"), fob);
            Assert.False(result.IsSuccess());
            Assert.Equal(I18N._T("flock.error.incompleteConfig"), result.GetMessage());
        }

        [Fact]
        public void AFobServerRefusalThatIsNoJsonIsAnHttpError()
        {
            using (ServerStandIn server = Server())
            {
                ServerHeaders headers = new ServerHeaders(0) { BaseUrl = server.Url + "CyberAuditWeb/", Account = "Default", AuthToken = "not-issued", CommSerial = "E0A1B2C3D" };
                HttpStatusException error = Assert.Throws<HttpStatusException>(() => new FobServerClient(headers).LookupFob("5A0201005A000001"));
                Assert.Equal(555, error.HttpStatus);
            }
        }
    }
}
