using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using App.Credentials;
using App.Server;
using App.Server.Faults;
using Codec;
using Microsoft.Win32;
using Nordevel;
using NordeVel.Tests.Support;
using Xunit;

namespace NordeVel.Tests
{
    /// <summary>
    /// The server session (account, issue, token, auto transition, update offer, proxy, certificate)
    /// as the enroller (380) opens it through UsbWorker against the server stand-in, and the rules
    /// of its replies.
    /// </summary>
    [Collection("Worker")]
    public class ServerSessionTests
    {
        /// <summary>
        /// Credentials are saved and looked up under this account GUID, so a token stored by one
        /// run is found by the next run against the same account.
        /// </summary>
        private const string Guid = "0f3b6a52-1c7e-4d2a-9e61-5b8c0d4f7a10";
        /// <summary>
        /// The line recorded once the enroller is ready; tests count it to tell that a reconnect
        /// happened.
        /// </summary>
        private const string Ready = "generic: Ready. Present";

        /// <summary>
        /// A window on the server with an enroller plugged in, answering the issue prompt with code
        /// (null: not answered), and the update offer with Later; not started.
        /// </summary>
        private static ScriptedUI Window(ServerStandIn server, string code = "12345678", string serial = "0A1B2C3D", string state = "{}")
        {
            // The state is spliced in as raw JSON text, so it must be a JSON object; "{}" means no
            // extra state.
            Devices.Set("{ \"pid\": 380, \"serial\": \"" + serial + "\", \"state\": " + state + " }");
            ScriptedUI ui = new ScriptedUI();
            ui.Settings.ServerURL = server.Url;
            // Confirm(false) is the Later answer to the update offer; a null code leaves the
            // digits prompt unanswered, and so does every other prompt.
            ui.Answer = line => line.StartsWith("digits") && code != null ? ScriptedUI.Digits(code)
                : line.StartsWith("update") ? ScriptedUI.Confirm(false) : null;
            return ui;
        }

        private static ScriptedUI RunToReady(ScriptedUI ui)
        {
            ui.Start();
            ui.WaitFor(Ready, 40000);
            return ui;
        }

        /// <summary>
        /// "Later" lasts for the process (a static flag): each update test starts without it.
        /// </summary>
        private static void ResetUpdateSkip()
        {
            // GetField returns null once this field is renamed, and SetValue then throws, failing
            // every update test.
            typeof(ServerSession).GetField("skipServerVersionUpdate", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        }

        private static ServerStandIn NewerClientServer()
        {
            return new ServerStandIn(file => File.WriteAllText(file, File.ReadAllText(file).Replace("\"version\": \"2.44.4\"", "\"version\": \"9.0.0\"")));
        }

        [Fact]
        public void WithNoAccountSetTheServersDefaultIsAdoptedAndShownInTheFooter()
        {
            using (ServerStandIn server = new ServerStandIn())
            {
                ScriptedUI ui = RunToReady(Window(server));
                ui.Stop();
                Assert.True(ui.Saw("account: Default"));
                // The footer is rewritten several times, so only the last footer line is checked.
                Assert.Contains("Account: Default", ui.Lines.Last(l => l.StartsWith("footer")));
                // The adopted default account goes out as the catalog of the issue request, with
                // an empty cellNodeID.
                server.WaitForLog("issueStrong.do secret=12345678 cellNodeID= catalog=Default");
            }
        }

        [Fact]
        public void APresetIssuePasswordIssuesWithoutAPromptAndTheServerLogsTheStatusReport()
        {
            using (ServerStandIn server = new ServerStandIn())
            {
                ScriptedUI ui = Window(server, null);
                ui.Settings.issuePassword = "12345678";
                RunToReady(ui);
                ui.Stop();
                Assert.False(ui.Saw("digits"));
                Assert.NotNull(CredentialStore.GetAuthToken(Guid));
                // The report in the log ends with the serial that Window plugged in.
                Assert.EndsWith("7C030A000A1B2C3D", server.WaitForLog("status report from"));
            }
        }

        [Fact]
        public void AWrongIssueCodeAsksAgainAndCancelSaysTheDeviceIsNotIssued()
        {
            using (ServerStandIn server = new ServerStandIn())
            {
                ScriptedUI ui = Window(server, null);
                int prompts = 0;
                // The first prompt gets a wrong code and the second gets Cancel, so exactly two
                // prompts prove that the wrong code was asked for again.
                ui.Answer = line => line.StartsWith("digits") ? (++prompts == 1 ? ScriptedUI.Digits("11111111") : ScriptedUI.Cancel()) : null;
                ui.Start();
                ui.WaitFor("error: This device has not been issued with the server.");
                ui.Stop();
                Assert.Equal(2, prompts);
                // A digits line reads prompt|previous|min|max|masked|error: the second prompt
                // carries the rejected code back and asks for exactly 8 digits.
                Assert.Contains("|11111111|8|8|", ui.Lines.Where(l => l.StartsWith("digits")).Last());
                Assert.Null(CredentialStore.GetAuthToken(Guid));
            }
        }

        [Fact]
        public void ARestartReusesTheStoredToken()
        {
            using (ServerStandIn server = new ServerStandIn())
            {
                RunToReady(Window(server)).Stop();
                // With no code, any new prompt would stay unanswered and the wait would time out,
                // so reaching Ready proves the stored token was used.
                ScriptedUI again = RunToReady(Window(server, null));
                again.Stop();
                Assert.False(again.Saw("digits"));
                server.WaitForLog("checkAuthToken.do -> 200");
            }
        }

        [Fact]
        public void ATokenTheServerNoLongerAcceptsIsDroppedAndTheDeviceIssuedAgain()
        {
            using (ServerStandIn server = new ServerStandIn())
            {
                CredentialStore.SaveAuthToken(Guid, "0123456789abcdef");
                ScriptedUI ui = RunToReady(Window(server));
                ui.Stop();
                server.WaitForLog("checkAuthToken.do -> 555");
                Assert.True(ui.Saw("digits"));
                Assert.NotEqual("0123456789abcdef", CredentialStore.GetAuthToken(Guid));
            }
        }

        [Fact]
        public void AStoredTransitionCodeMovesToATokenWithoutAPromptAndIsUsedOnce()
        {
            using (ServerStandIn server = new ServerStandIn())
            {
                // No code is given, so the session can only reach Ready through the stored
                // transition code.
                CredentialStore.SaveTransitionCode(Guid, "TRANSIT-0001");
                ScriptedUI ui = RunToReady(Window(server, null));
                ui.Stop();
                Assert.False(ui.Saw("digits"));
                server.WaitForLog("autoTransition.do -> 200");
                Assert.NotNull(CredentialStore.GetAuthToken(Guid));
                Assert.Null(CredentialStore.GetTransitionCode(Guid));
            }
        }

        [Fact]
        public void WithSharedSettingsTheCredentialsGoToTheFileAndServeAnotherUser()
        {
            string shared = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "shared-settings.json");
            try
            {
                using (ServerStandIn server = new ServerStandIn())
                {
                    // An empty file is enough to switch shared settings on; the tool also creates
                    // it empty.
                    File.WriteAllText(shared, "");
                    RunToReady(Window(server)).Stop();
                    Assert.Contains("AuthToken_" + Guid, File.ReadAllText(shared));
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\NordeVel"))
                    {
                        // The key may not exist at all; either way, no token may land in the
                        // registry.
                        Assert.True(key == null || key.GetValue("AuthToken_" + Guid) == null);
                    }
                    // With no code given, this second window can only get its token from the file.
                    ScriptedUI other = RunToReady(Window(server, null));
                    other.Stop();
                    Assert.False(other.Saw("digits"));
                }
            }
            finally
            {
                Devices.ForgetCredentials();
            }
        }

        [Fact]
        public void ANewerClientIsDownloadedUnderItsOwnNameAndExitEndsTheProgram()
        {
            ResetUpdateSkip();
            // Each run gets a fresh folder, so the single file found there can only come from this
            // download.
            string folder = Path.Combine(Path.GetTempPath(), "nv-download-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            using (ServerStandIn server = NewerClientServer())
            {
                ScriptedUI ui = Window(server);
                // Download on the offer and yes on the question after the download; this replaces
                // the default answers.
                ui.Answer = line => line.StartsWith("update: The server has NordeVel version 9.0.0") || line.StartsWith("confirm: The installer was downloaded") ? ScriptedUI.Confirm(true)
                    : line.StartsWith("folder") ? ScriptedUI.Folder(folder) : null;
                ui.Start();
                ui.WaitFor("stopped");
                // The folder must hold the installer alone, under this name.
                Assert.Equal(new[] { "NordeVelSetup.exe" }, Directory.GetFiles(folder).Select(Path.GetFileName).ToArray());
                Assert.StartsWith("NordeVel installer 9.0.0", File.ReadAllText(Path.Combine(folder, "NordeVelSetup.exe")));
                Assert.True(ui.Worker.IsStopped());
            }
            Directory.Delete(folder, true);
        }

        [Fact]
        public void LaterStopsTheOfferForTheRunAndSkipThisVersionForThatVersion()
        {
            ResetUpdateSkip();
            Nordevel.Properties.Settings settings = Nordevel.Properties.Settings.Default;
            try
            {
                using (ServerStandIn server = NewerClientServer())
                {
                    ScriptedUI ui = RunToReady(Window(server));
                    // Cancel makes the enroller connect again, in the same run.
                    ui.Worker.PostCancel();
                    System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
                    // Poll for up to 20 s until the reconnect has reached Ready a second time.
                    while (ui.Lines.Count(l => l.StartsWith(Ready)) < 2 && watch.ElapsedMilliseconds < 20000)
                    {
                        System.Threading.Thread.Sleep(50);
                    }
                    ui.Stop();
                    Assert.Equal(2, ui.Lines.Count(l => l.StartsWith(Ready)));
                    // Only one offer across both connections: Later holds for the whole run.
                    Assert.Single(ui.Lines, l => l.StartsWith("update"));

                    // "Skip this version" in the window keeps the version in the settings.
                    ResetUpdateSkip();
                    // The stored value must equal the offered version for the offer to be skipped.
                    settings.skipUpdate = "9.0.0";
                    ScriptedUI next = RunToReady(Window(server));
                    next.Stop();
                    Assert.False(next.Saw("update"));
                }
            }
            finally
            {
                // Settings.Default is shared by every test in the process, so the skip is undone
                // even when an assertion fails.
                settings.skipUpdate = "";
                ResetUpdateSkip();
            }
        }

        [Fact]
        public void AProxyThatWantsALoginIsAskedForOneAndTheSessionGoesOnWithIt()
        {
            // DefaultWebProxy is process-wide and is put back in the finally block.
            IWebProxy before = WebRequest.DefaultWebProxy;
            using (ServerStandIn server = new ServerStandIn())
            {
                try
                {
                    WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + server.ProxyPort);
                    ScriptedUI ui = Window(server);
                    ui.Settings.ServerURL = "https://nordevel-server.test:" + server.Port + "/";
                    // The earlier answerer is kept, so the issue and update prompts are still
                    // answered.
                    Func<string, AppEvent> issue = ui.Answer;
                    ui.Answer = line => line.StartsWith("proxy") ? ScriptedUI.ProxyLogin("proxyuser", "proxypass") : issue(line);
                    RunToReady(ui);
                    ui.Stop();
                    // A single proxy prompt: the login given once serves the rest of the session.
                    Assert.Equal("proxy: 127.0.0.1", ui.Lines.Single(l => l.StartsWith("proxy")));
                    server.WaitForLog("-> 200 (user proxyuser)");
                }
                finally
                {
                    WebRequest.DefaultWebProxy = before;
                }
            }
        }

        [Fact]
        public void AServerCertificateOtherThanTheFirstOneSeenIsRefusedNamingHostAndFingerprint()
        {
            // Two stand-ins on 127.0.0.1, each with its own certificate.
            using (ServerStandIn first = new ServerStandIn())
            using (ServerStandIn replaced = new ServerStandIn())
            {
                RunToReady(Window(first)).Stop();
                string fingerprint = Regex.Match(replaced.WaitForLog("(certificate "), @"certificate ([0-9A-F:]+)").Groups[1].Value;
                ScriptedUI ui = Window(replaced);
                ui.Start();
                string error = ui.WaitFor("error: ");
                ui.Stop();
                Assert.Contains("The server 127.0.0.1 presented a certificate other than the one it presented before (fingerprint " + fingerprint + ")", error);
            }
        }

        [Fact]
        public void AnEnrollerOlderThanTheServersFirmwareIsUpgradedAndReconnectsAtTheNewVersion()
        {
            using (ServerStandIn server = new ServerStandIn())
            {
                // Its own serial: the simulated enroller keeps an upgrade for the rest of the process.
                ScriptedUI ui = RunToReady(Window(server, serial: "0A1B2C3E", state: "{ \"version\": \"3.05\" }"));
                ui.Stop();
                Assert.True(ui.Saw("progress: Upgrading the enroller firmware to version 3.10"));
                // The progress reaches its full total.
                Assert.True(ui.Saw("increment: 10000|10000"));
                // After the reconnect, the footer reports the upgraded firmware.
                Assert.Contains("0A1B2C3E, firmware 3.10", ui.Lines.Last(l => l.StartsWith("footer")));
                server.WaitForLog("getUSBDeviceFirmware.do -> 200");
            }
        }

        [Fact]
        public void A555ReplyCarriesTheServersStatusCodeAndItsMessage()
        {
            // A 555 body is "<status code> <name>"; the code picks the status and its translated
            // message.
            HttpResponse reply = new HttpResponse { RequestUrl = "https://server/x.do", StatusCode = 555, ResponseText = "12 UNKNOWN_ISSUE_NUMBER" };
            ServerStatusException refused = Assert.Throws<ServerStatusException>(() => reply.ThrowIfFailed());
            Assert.Equal(ServerStatus.UnknownIssueNumber, refused.Status);
            Assert.Equal(I18N._T("unknown.issue.number"), refused.Message);
            Assert.Equal(ServerStatus.CellNodeAuthenticationFailed, new HttpResponse { StatusCode = 555, ResponseText = "46 CELLNODE_AUTHENTICATION_FAIL" }.GetServerStatus());
            Assert.Equal(ServerStatus.TransitionDenied, new HttpResponse { StatusCode = 555, ResponseText = "17 TRANSITION_DENIED" }.GetServerStatus());

            // An unknown code still throws, with status Unknown and the raw body as the message.
            reply.ResponseText = "99 NEW_REFUSAL";
            refused = Assert.Throws<ServerStatusException>(() => reply.ThrowIfFailed());
            Assert.Equal(ServerStatus.Unknown, refused.Status);
            Assert.Equal("99 NEW_REFUSAL", refused.Message);

            // Status codes are read only on 555; a 500 with the same body is a plain HTTP error.
            HttpResponse failed = new HttpResponse { StatusCode = 500, ResponseText = "12 UNKNOWN_ISSUE_NUMBER" };
            Assert.Equal(ServerStatus.Unknown, failed.GetServerStatus());
            HttpStatusException error = Assert.Throws<HttpStatusException>(() => failed.ThrowIfFailed());
            Assert.IsNotType<ServerStatusException>(error);
            Assert.Equal(500, error.HttpStatus);
        }

        [Fact]
        public void ServerPropertiesAndTheIssueReplyAreReadFromTheirLines()
        {
            // Line ends may be \r\n or \n, a value is split at its first '=' only, and "3.10"
            // becomes [3, 10].
            DeviceConfig properties = new DeviceConfig("accountGUID=" + Guid + "\r\naccountName=Default\r\nnordevel2Version=2.45.0\nnordevel2Path=downloads/a=b.exe\nenrollerFirmware=3.10\n");
            Assert.Equal(Guid, properties.AccountGuid);
            Assert.Equal("Default", properties.AccountName);
            Assert.Equal("2.45.0", properties.Nordevel2Version);
            Assert.Equal("downloads/a=b.exe", properties.Nordevel2Path);
            Assert.Equal(new[] { 3, 10 }, properties.EnrollerFirmware);

            // A key with an empty value reads as "", while a key that is absent reads as null.
            DeviceConfig old = new DeviceConfig("accountGUID=\n");
            Assert.Equal("", old.AccountGuid);
            Assert.Null(old.AccountName);
            Assert.Null(old.Nordevel2Version);
            Assert.Null(old.EnrollerFirmware);

            AuthResponse issued = new AuthResponse("accountGUID=" + Guid + "\nauthToken=1fb0ff03993ad75f\n");
            Assert.Equal(Guid, issued.AccountGuid);
            Assert.Equal("1fb0ff03993ad75f", issued.AuthToken);
        }
    }
}
