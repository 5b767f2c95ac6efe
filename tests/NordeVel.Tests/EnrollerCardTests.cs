using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using App.Server;
using App.Server.Faults;
using Codec;
using Nordevel;
using NordeVel.Tests.Support;
using Xunit;

namespace NordeVel.Tests
{
    /// <summary>
    /// The enroller's card jobs through UsbWorker (the 380 in the device state file, the server
    /// stand-in's cards), the onScan reply and the DesFire app decisions.
    /// </summary>
    [Collection("Worker")]
    public class EnrollerCardTests
    {
        /// <summary>
        /// These are the same 16 bytes, 0 to 15, as the AppKey built in the theory test, so a card
        /// holding this key authenticates.
        /// </summary>
        private const string Key = "000102030405060708090A0B0C0D0E0F";

        private static void Enroller(string state)
        {
            Devices.Set("{ \"pid\": 380, \"serial\": \"0A1B2C3D\", \"state\": " + state + " }");
        }

        /// <summary>
        /// A newly plugged enroller (no card poll window left open by an earlier test).
        /// </summary>
        private static void NewEnroller(string state)
        {
            Devices.None();
            // Enumerating with no devices makes the old enroller gone before the new state plugs
            // it in again.
            DeviceLink.Query(new[] { 380 });
            Enroller(state);
        }

        /// <summary>
        /// An issued client at the enroller's ready screen.
        /// </summary>
        private static ScriptedUI AtReady(ServerStandIn server, bool reverse = false)
        {
            // Credentials are forgotten so that every test goes through the digits prompt, which
            // the Answer below fills in.
            Devices.ForgetCredentials();
            NewEnroller("{}");
            ScriptedUI ui = new ScriptedUI();
            ui.Settings.ServerURL = server.Url;
            ui.Settings.reverseRFIDBytes = reverse;
            ui.Answer = line => line.StartsWith("digits") ? ScriptedUI.Digits("12345678") : null;
            ui.Start();
            ui.WaitFor("generic: Ready. Present", 40000);
            return ui;
        }

        /// <summary>
        /// Starts a card-issue session for Bob in the server's data, as a tester does.
        /// </summary>
        private static void IssueSession(ServerStandIn server, ScriptedUI ui, bool desfire)
        {
            // The issue entry is put first in cards, with a comma before the entries already
            // there.
            EditData(server, "\"cards\": {", "\"cards\": { \"issue\": { \"holder\": \"Bob Example\", \"desfire\": " + (desfire ? "true" : "false") + " },");
            TapPrompt(server, ui, 1);
        }

        /// <summary>
        /// Waits for the count-th "ready to issue" and then for a ready call to the server, which
        /// comes after the enroller has dropped the taps from before the prompt.
        /// </summary>
        private static void TapPrompt(ServerStandIn server, ScriptedUI ui, int count)
        {
            // The prompts are counted, so a later wait needs a new prompt and does not match one
            // seen earlier.
            WaitUntil(() => ui.Lines.Count(l => l.Contains("generic: Ready to issue a card.")) >= count, string.Join("\n", ui.Lines));
            // The ready calls are counted first, so only a call made after this prompt ends the
            // wait.
            int ready = server.Log.Count(l => l.Contains("card/ready -> 200"));
            WaitUntil(() => server.Log.Count(l => l.Contains("card/ready -> 200")) > ready, "no ready call");
        }

        private static void EditData(ServerStandIn server, string from, string to)
        {
            // Written whole at once, as the stand-in reads the file at every request.
            File.WriteAllText(server.DataFile + ".new", File.ReadAllText(server.DataFile).Replace(from, to));
            File.Replace(server.DataFile + ".new", server.DataFile, null);
        }

        private static void Tap(string card)
        {
            // The whole state is replaced, so only this card is on the reader. The tap before it
            // is gone.
            Enroller("{ \"card\": " + card + " }");
        }

        private static void WaitUntil(Func<bool> condition, string failure, int timeoutMs = 20000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < timeoutMs, failure);
                Thread.Sleep(50);
            }
        }

        private static void WaitForReadyAgain(ScriptedUI ui)
        {
            // The first "Ready. Present" came at start-up, so a second one means the screen has
            // come back.
            WaitUntil(() => ui.Lines.Count(l => l.Contains("generic: Ready. Present")) >= 2, string.Join("\n", ui.Lines));
        }

        [Fact]
        public void ACardTappedAtTheReadyScreenShowsWhatTheServerKnowsOfItForTenSeconds()
        {
            using (ServerStandIn server = new ServerStandIn())
            {
                ScriptedUI ui = AtReady(server, true);
                try
                {
                    // Reverse RFID bytes: the server knows the card as 04A1B2C3D4E5F6.
                    Tap("\"F6E5D4C3B2A104\"");
                    ui.WaitFor("readyForRFID: Scanned card|100234|DESFire EV3\nissued to Ann Example");
                    Stopwatch shown = Stopwatch.StartNew();
                    WaitForReadyAgain(ui);
                    // This is a ten-second display, with slack either way for polling and
                    // start-up.
                    Assert.InRange(shown.ElapsedMilliseconds, 9000, 15000);
                }
                finally
                {
                    ui.Stop();
                }
            }
        }

        [Fact]
        public void InACardIssueSessionACardOfAnotherHolderIsRefusedAndTheNextOneIssued()
        {
            using (ServerStandIn server = new ServerStandIn())
            {
                ScriptedUI ui = AtReady(server);
                try
                {
                    IssueSession(server, ui, false);
                    // The server knows this card as Ann's card 100234, so in Bob's session it is
                    // refused.
                    Tap("\"04A1B2C3D4E5F6\"");
                    ui.WaitFor("warning: Card 100234 is already issued to Ann Example.");
                    TapPrompt(server, ui, 2);
                    Tap("\"3A5B7C9D\"");
                    ui.WaitFor("generic: Card accepted: 200017 (Bob Example)");
                    WaitForReadyAgain(ui);
                    Assert.Contains("\"holder\": \"Bob Example\"", File.ReadAllText(server.DataFile));
                }
                finally
                {
                    ui.Stop();
                }
            }
        }

        [Fact]
        public void ACardTheServerAsksToBeWrittenGetsTheAppAndIsSigned()
        {
            using (ServerStandIn server = new ServerStandIn())
            {
                ScriptedUI ui = AtReady(server);
                try
                {
                    IssueSession(server, ui, true);
                    Tap("\"04C0FFEE123480\"");
                    ui.WaitFor("generic: Card accepted: 100235 (Bob Example)");
                    server.WaitForLog("card/onWriteSuccess -> 200");
                    server.WaitForLog("card 100235 issued to Bob Example");
                }
                finally
                {
                    ui.Stop();
                }
            }
        }

        [Fact]
        public void ADesfireErrorIsReportedAndAnotherTapIsAskedFor()
        {
            using (ServerStandIn server = new ServerStandIn())
            {
                ScriptedUI ui = AtReady(server);
                try
                {
                    IssueSession(server, ui, true);
                    // A full card gives DesFire error 14, as in the theory data below.
                    Tap("{ \"uid\": \"04C0FFEE123480\", \"memoryFull\": true }");
                    ui.WaitFor("warning: The card memory is full.");
                    server.WaitForLog("DesFire error 14: DesfireErr OutOfMemory");
                    TapPrompt(server, ui, 2);
                    // Here the app is present with the right key but half-written. It is deleted
                    // and created again, and no longer hits a full card.
                    Tap("{ \"uid\": \"04C0FFEE123480\", \"app\": \"F51234\", \"key\": \"" + Key + "\", \"incomplete\": true }");
                    ui.WaitFor("generic: Card accepted: 100235 (Bob Example)");
                }
                finally
                {
                    ui.Stop();
                }
            }
        }

        [Fact]
        public void TheServerEndingTheSessionGoesBackToTheReadyScreen()
        {
            using (ServerStandIn server = new ServerStandIn())
            {
                ScriptedUI ui = AtReady(server);
                try
                {
                    IssueSession(server, ui, true);
                    // This removes the issue entry and its comma, which ends the session on the
                    // server side.
                    string issue = Regex.Match(File.ReadAllText(server.DataFile), "\"issue\": {[^}]*},?").Value;
                    EditData(server, issue, "");
                    WaitForReadyAgain(ui);
                    // The session ending from the server is not an error.
                    Assert.False(ui.Saw("error:"));
                }
                finally
                {
                    ui.Stop();
                }
            }
        }

        [Fact]
        public void TheLongPollFailingTwiceInARowIsShown()
        {
            ScriptedUI ui;
            using (ServerStandIn server = new ServerStandIn())
            {
                ui = AtReady(server);
                // The test waits until a long poll has started, then the server is disposed so
                // that the polls that follow fail.
                server.WaitForLog("nordevelLongpoll sec=15");
            }
            try
            {
                // This waits up to 30 s, time for two long polls to fail in a row.
                ui.WaitFor("error: ", 30000);
            }
            finally
            {
                ui.Stop();
            }
        }

        [Fact]
        public void TheOnScanReplyGivesARefusalAnAcceptanceOrTheAppToWrite()
        {
            Assert.Equal("taken", new CardScanResult("{\"result\":1,\"errmsg\":\"taken\"}").ErrorMessage);
            // An acceptance carries nothing to write.
            Assert.Null(new CardScanResult("{\"result\":2}").Card);
            CreateAppRequest app = new CardScanResult("{\"result\":3,\"ev3\":{\"appID\":16060980,\"secret\":\"AAECAwQFBgcICQoLDA0ODw==\","
                + "\"uid12\":\"BwTA/+4SNIAAAAAA\",\"metadata\":\"AQAgAA==\"}}").Card;
            // 16060980 is 0xF51234 in decimal.
            Assert.Equal(0xF51234u, app.AppId);
            Assert.Equal(16, app.AppKey.Length);
            Assert.Equal(new byte[] { 7, 4, 0xC0, 0xFF, 0xEE, 0x12, 0x34, 0x80, 0, 0, 0, 0 }, app.AppIdBytes);
            Assert.Equal(new byte[] { 1, 0, 0x20, 0 }, app.FileSettings);
        }

        [Theory]
        [InlineData("{\"result\":4}")]
        [InlineData("<html>busy</html>")]
        public void AnOnScanReplyOfAnotherKindCannotBeRead(string reply)
        {
            // Both an unknown result number and a reply that is not JSON give the same
            // cannot-parse message.
            UserFacingException error = Assert.Throws<UserFacingException>(() => new CardScanResult(reply));
            Assert.Equal(I18N._T("cannotParseServerResponse"), error.Message);
        }

        /// <summary>
        /// WriteDesfireApp on the card state given: null when it succeeds, else the DesFire code.
        /// </summary>
        [Theory]
        [InlineData("", null)]                                                        // created
        [InlineData(", \"memoryFull\": true", 14)]                                     // no room
        [InlineData(", \"app\": \"F51234\", \"key\": \"" + Key + "\", \"memoryFull\": true", null)] // present: authenticated only
        [InlineData(", \"app\": \"F51234\", \"memoryFull\": true", null)]              // wrong key: deleted, created again
        [InlineData(", \"app\": \"F51234\", \"incomplete\": true, \"memoryFull\": true", null)] // half-written: deleted, created again
        public void TheDesfireAppIsCreatedAuthenticatedOrDeletedAndCreatedAgain(string card, int? code)
        {
            NewEnroller("{ \"card\": { \"uid\": \"04C0FFEE123480\"" + card + " } }");
            ScriptedUI ui = new ScriptedUI();
            DeviceLink link = new DeviceLink(DeviceLink.Find(380).GetPath());
            try
            {
                EnrollmentWorker worker = new EnrollmentWorker(new UsbWorker(ui, "2.44.4.0"), link);
                CreateAppRequest app = new CreateAppRequest
                {
                    AppId = 0xF51234,
                    AppKey = Enumerable.Range(0, 16).Select(i => (byte)i).ToArray(),
                    AppIdBytes = new byte[] { 7, 4, 0xC0, 0xFF, 0xEE, 0x12, 0x34, 0x80, 0, 0, 0, 0 },
                    FileSettings = new byte[] { 1, 0, 0x20, 0 },
                };
                // WriteDesfireApp is private, so it is reached through reflection.
                MethodInfo write = typeof(EnrollmentWorker).GetMethod("WriteDesfireApp", BindingFlags.NonPublic | BindingFlags.Instance);
                try
                {
                    byte[] signature = (byte[])write.Invoke(worker, new object[] { app });
                    // Getting here means the write succeeded, so no error code should be expected.
                    Assert.Null(code);
                    // The expected signature is the first 4 bytes of HMAC-SHA256 over "SIG" with
                    // the app key.
                    Assert.Equal(Signature(app.AppKey), signature);
                }
                catch (TargetInvocationException e) when (e.InnerException is DesfireException)
                {
                    Assert.Equal(code, ((DesfireException)e.InnerException).ErrorCode);
                }
            }
            finally
            {
                link.Close();
                Devices.None();
            }
        }

        private static byte[] Signature(byte[] key)
        {
            using (var mac = new System.Security.Cryptography.HMACSHA256(key))
            {
                return mac.ComputeHash(System.Text.Encoding.UTF8.GetBytes("SIG")).Take(4).ToArray();
            }
        }
    }
}
