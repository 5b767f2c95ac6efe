using System;
using System.IO;
using System.Linq;
using App.Credentials;
using App.Server.Faults;
using Codec;
using NordeVel.Tests.Support;
using Xunit;

namespace NordeVel.Tests
{
    /// <summary>
    /// The web station 2 (343 in the device state file, the server stand-in): its jobs through
    /// UsbWorker and FirmwareUpdater, and the reply handling of DeviceSession.
    /// </summary>
    [Collection("Worker")]
    public class WebStation2Tests
    {
        private static readonly string SupportLogFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NordeVel", "support.log");

        /// <summary>
        /// Plugs in a new station: the one before is seen unplugged first.
        /// </summary>
        private static void Station(string serial, string state = "{}")
        {
            Devices.None();
            DeviceLink.Query(new[] { 343 });
            Devices.Set("{ \"pid\": 343, \"serial\": \"" + serial + "\", \"state\": " + state + " }");
        }

        private static ScriptedUI Start(ServerStandIn server, string name = null)
        {
            Devices.ForgetCredentials();
            ScriptedUI ui = new ScriptedUI();
            ui.Settings.ServerURL = server.Url;
            ui.Answer = line => line.StartsWith("digits") ? ScriptedUI.Digits("12345678") : line.StartsWith("text") ? ScriptedUI.Text(name) : null;
            ui.Start();
            return ui;
        }

        private static long LogLength()
        {
            return File.Exists(SupportLogFile) ? new FileInfo(SupportLogFile).Length : 0;
        }

        private static string LogSince(long start)
        {
            using (FileStream s = new FileStream(SupportLogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                s.Position = start;
                return new StreamReader(s).ReadToEnd();
            }
        }

        private static DeviceSession Open()
        {
            return new DeviceSession(new DeviceLink(DeviceLink.Find(343).GetPath()), ms => { });
        }

        [Fact]
        public void AStationTheServerDoesNotKnowIsNamedAndAdded()
        {
            using (ServerStandIn server = new ServerStandIn())
            {
                Station("57D00D01");
                ScriptedUI ui = Start(server, "Back office");
                try
                {
                    ui.WaitFor("text: Add web station|Web station  57D00D01 is not on the server yet.", 40000);
                    ui.WaitFor("info: The web station is ready.");
                    Assert.Matches("\"id\": \"57D00D01\",\\s*\"name\": \"Back office\"", File.ReadAllText(server.DataFile));
                }
                finally
                {
                    ui.Stop();
                    Devices.None();
                }
            }
        }

        [Fact]
        public void OfferedFirmwareIsSentAndVerifiedAndTheNextPassGoesOn()
        {
            using (ServerStandIn server = new ServerStandIn())
            {
                Station("57F1F1F1", "{ \"version\": \"2.12\" }");
                ScriptedUI ui = Start(server, "Lobby");
                try
                {
                    ui.WaitFor("progress: Upgrading the web station firmware...|Version 2.14", 40000);
                    ui.WaitFor("progress: Applying the firmware...");
                    ui.WaitFor("info: The web station is ready.", 40000);
                    string[] lines = ui.Lines.ToArray();
                    int applying = Array.FindIndex(lines, l => l.StartsWith("progress: Applying"));
                    Assert.Contains("increment: 14096|14096", lines.Take(applying));
                    Assert.Contains(lines.Skip(applying), l => l.StartsWith("footer: Web Station 2  57F1F1F1, firmware 2.14"));
                    Assert.DoesNotContain(lines.Skip(applying), l => l.StartsWith("progress: Upgrading"));
                }
                finally
                {
                    ui.Stop();
                    Devices.None();
                }
            }
        }

        [Fact]
        public void ThePlanStepsReachTheStationWhichIsReportedCompleteAndWatchedUntilUnplugged()
        {
            using (ServerStandIn server = new ServerStandIn())
            {
                Station("57A0B1C2");
                ScriptedUI ui = Start(server);
                try
                {
                    ui.WaitFor("info: The web station is ready.", 40000);
                    server.WaitForLog("websta2 57A0B1C2 complete");
                    Assert.Contains("increment: 5|5", ui.Lines);
                    ui.Stop();
                    string syslog = Open().ReadSyslog();
                    Assert.Contains("configuration 16.0: Front desk\nconfiguration 17.0: Welcome\nconfiguration 18.1: door 1: main entrance\nsoft reset: 3 configuration settings in use\n", syslog);

                    ui = Start(server);
                    ui.WaitFor("info: The web station is ready.", 40000);
                    Devices.None();
                    ui.WaitFor("noDevice: Please plug in a USB communicator");
                }
                finally
                {
                    ui.Stop();
                    Devices.None();
                }
            }
        }

        [Fact]
        public void TheSystemLogOfAStationWithFirmware213OrLaterGoesToTheSupportLog()
        {
            using (ServerStandIn server = new ServerStandIn(file => File.WriteAllText(file, File.ReadAllText(file).Replace("\"firmware\": \"2.14\"", "\"firmware\": \"2.12\""))))
            {
                long start = LogLength();
                Station("57A0B1C2", "{ \"version\": \"2.13\" }");
                ScriptedUI ui = Start(server);
                try
                {
                    ui.WaitFor("info: The web station is ready.", 40000);
                    Assert.Contains("WebStation2 syslog:" + Environment.NewLine, LogSince(start));
                    Assert.Contains("boot: web station 2 57A0B1C2, firmware 2.13\r\n", LogSince(start));
                }
                finally
                {
                    ui.Stop();
                }

                start = LogLength();
                Station("57A0B1C2", "{ \"version\": \"2.12\" }");
                ui = Start(server);
                try
                {
                    ui.WaitFor("info: The web station is ready.", 40000);
                    Assert.Contains("Skip syslog because firmware is old", LogSince(start));
                    Assert.DoesNotContain("WebStation2 syslog:", LogSince(start));
                }
                finally
                {
                    ui.Stop();
                    Devices.None();
                }
            }
        }

        [Fact]
        public void AStationThatKeepsAnsweringRetryEndsInTheCommandFailedError()
        {
            using (ServerStandIn server = new ServerStandIn())
            {
                Station("57A0B1C2", "{ \"busy\": true }");
                ScriptedUI ui = Start(server);
                try
                {
                    ui.WaitFor("error: The device did not carry out the command.", 40000);
                }
                finally
                {
                    ui.Stop();
                    Devices.None();
                }
            }
        }

        [Fact]
        public void EveryPacketButTheLastIsAckedAndALongDoneReplyIsReassembled()
        {
            Station("57A0B1C2");
            try
            {
                DeviceSession station = Open();
                string text = new string('x', 300);
                station.SendCommand("long", 20, 3, System.Text.Encoding.UTF8.GetBytes(text));
                Assert.Contains("configuration 20.3: " + text + "\n", station.ReadSyslog());
            }
            finally
            {
                Devices.None();
            }
        }

        [Fact]
        public void ACommandAnsweredRetryIsSentAgainUntilItsAttemptsRunOut()
        {
            Station("57A0B1C2", "{ \"busy\": 2 }");
            try
            {
                Assert.Equal("2.14", Open().GetVersion().GetVersionString());
                Station("57A0B1C2", "{ \"busy\": 3 }");
                ProtocolException ex = Assert.Throws<ProtocolException>(() => Open().GetVersion());
                Assert.Equal("getInfoCmd: wrong response code 3", ex.Message);
            }
            finally
            {
                Devices.None();
            }
        }

        [Fact]
        public void APayloadWhoseCrcIsWrongIsRejectedAndAnEmptyOneNeedsNone()
        {
            Station("57A0B1C2", "{ \"noisy\": true }");
            try
            {
                DeviceSession station = Open();
                ProtocolException ex = Assert.Throws<ProtocolException>(() => station.GetVersion());
                Assert.Equal("getInfoCmd: corrupt response", ex.Message);
                station.SoftReset();
            }
            finally
            {
                Devices.None();
            }
        }
    }
}
