using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using App.Credentials;
using App.Server.Faults;
using Codec;
using NordeVel.KeyApi;
using NordeVel.Tests.Support;
using Xunit;

namespace NordeVel.Tests
{
    /// <summary>
    /// The USB station (328), the USB-C key (372) and the legacy USB key (369) through UsbWorker,
    /// and ProtocolSession against their stand-ins.
    /// </summary>
    [Collection("Worker")]
    public class UsbStationTests
    {
        private const string Key = "{ \"serial\": \"1A2B3C4D\" }";

        private static string StationEntry(string serial, string state)
        {
            return "{ \"pid\": 328, \"serial\": \"" + serial + "\", \"state\": " + state + " }";
        }

        private static void Station(string serial, string state)
        {
            Devices.Set(StationEntry(serial, state));
        }

        private static HidStation Open(out DeviceLink link)
        {
            link = new DeviceLink(DeviceLink.Find(328).GetPath());
            return new HidStation(link, Thread.Sleep);
        }

        /// <summary>
        /// Runs the worker on the devices (a UI that answers the link code, the issue number and a
        /// new PIN) through steps, then stops it and unplugs them.
        /// </summary>
        private static void Run(string devices, Action<ScriptedUI> steps, string serverUrl = "https://127.0.0.1:1/")
        {
            Devices.Set(devices);
            ScriptedUI ui = new ScriptedUI();
            ui.Settings.ServerURL = serverUrl;
            ui.Answer = line => !line.StartsWith("digits:") ? null
                : ScriptedUI.Digits(line.Contains("|8|8|") ? "12345678" : line.Contains("|3|10|") ? "12345" : "1357");
            try
            {
                steps(ui);
                Assert.False(ui.Saw("error:"));
            }
            finally
            {
                ui.Stop();
                Devices.None();
            }
        }

        private static void WaitForCount(ScriptedUI ui, string text, int count)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (ui.Lines.Count(l => l.Contains(text)) < count)
            {
                Assert.True(watch.ElapsedMilliseconds < 20000, "fewer than " + count + " \"" + text + "\":\n" + string.Join("\n", ui.Lines));
                Thread.Sleep(50);
            }
        }

        [Fact]
        public void AKeyPutOnTheStationIsProvisionedAndTakingItOffWaitsForTheNext()
        {
            using (ServerStandIn server = new ServerStandIn())
            {
                Run(StationEntry("0A1B2C3D", "{ \"key\": " + Key + " }"), ui =>
                {
                    ui.Start();
                    ui.WaitFor("keyReady: Success. Please remove the key.", 40000);
                    server.WaitForLog("K1A2B3C4D");
                    Station("0A1B2C3D", "{}");
                    WaitForCount(ui, "info: Please insert a key.", 2);
                }, server.Url);
            }
        }

        [Fact]
        public void AStopAskedWhileAnErrorWaitsForTheKeyToBeTakenOffStopsTheWorker()
        {
            Devices.Set(StationEntry("0A1B2C3D", "{ \"key\": " + Key + " }"));
            ScriptedUI ui = new ScriptedUI();
            ui.Settings.ServerURL = "https://127.0.0.1:1/";
            try
            {
                ui.Start();
                ui.WaitFor("error:", 40000);
                Thread.Sleep(3000);
                ui.Stop();
                Assert.True(ui.Saw("stopped:"));
            }
            finally
            {
                ui.Stop();
                Devices.None();
            }
        }

        [Fact]
        public void AKeyLoopThroughAStationThatSpoilsEveryThirdReplyCompletesOnResends()
        {
            using (ServerStandIn server = new ServerStandIn())
            {
                Run(StationEntry("0A1B2C3D", "{ \"noisy\": 3, \"key\": " + Key + " }"), ui =>
                {
                    ui.Start();
                    ui.WaitFor("keyReady: Success. Please remove the key.", 40000);
                    server.WaitForLog("key K1A2B3C4D configured as");
                }, server.Url);
            }
        }

        [Fact]
        public void AUsbCKeyIsProvisionedAndAfterAFirmwareWriteReconnectsAtTheNewVersion()
        {
            using (ServerStandIn server = new ServerStandIn(file => File.WriteAllText(file,
                File.ReadAllText(file).Replace("\"keyFirmware\": {}", "\"keyFirmware\": { \"p116\": [12, 4] }"))))
            {
                Run("{ \"pid\": 372, \"serial\": \"1A2B3C4D\", \"state\": { \"firmware\": \"12.3\" } }", ui =>
                {
                    ui.Start();
                    ui.WaitFor("progress: Upgrading the key firmware", 40000);
                    ui.WaitFor("info: Firmware upgrade complete", 60000);
                    ui.WaitFor("keyReady: Success. Please remove the key.", 40000);
                    Assert.Contains("12.04", ui.Lines.Last(l => l.StartsWith("footer: ") && l.Length > 9));
                }, server.Url);
            }
        }

        [Fact]
        public void ALegacyUsbKeyIsProvisionedAfterItsSettleTime()
        {
            using (ServerStandIn server = new ServerStandIn())
            {
                Run("{ \"pid\": 369, \"serial\": \"1A2B3C4D\", \"state\": {} }", ui =>
                {
                    ui.Start();
                    ui.WaitFor("keyReady: Success. Please remove the key.", 40000);
                    Assert.Contains("footer: USB Key  1A2B3C4D, firmware 12.03|", ui.Lines);
                    Devices.None();
                    ui.WaitFor("noDevice:");
                }, server.Url);
            }
        }

        [Fact]
        public void AStationBelowVersionTenGetsTheBundledFirmwareAndComesBackAtTen()
        {
            Run(StationEntry("0A1B2C3D", "{ \"version\": 9 }"), ui =>
            {
                ui.Start();
                ui.WaitFor("progress: Upgrading the USB station firmware");
                ui.WaitFor("Version 9 to 10");
                ui.WaitFor("progress: Waiting for the device to restart");
                ui.WaitFor("footer: USB Station  0A1B2C3D, firmware 10.00", 30000);
                ui.WaitFor("info: Please insert a key.");
            });
        }

        [Fact]
        public void AnInvalidSerialIsCorrectedOnceOnYesDroppedOnNoAndOnlyLoggedWithNothingHeld()
        {
            bool yes = true;
            Run(StationEntry("00000000", "{}"), ui =>
            {
                ui.Answer = line => line.StartsWith("confirm:") ? ScriptedUI.Confirm(yes) : null;
                ui.Settings.StationIDBeingUpdated = "S0A1B2C3D";
                ui.Start();
                Assert.Contains("corrected to S0A1B2C3D", ui.WaitFor("confirm:"));
                ui.WaitFor("progress: Correcting the serial number");
                ui.WaitFor("footer: USB Station  0A1B2C3D, firmware 10.00");
                Assert.Equal("", ui.Settings.StationIDBeingUpdated);
                // A new pass on the same station finds the serial written.
                ui.Worker.PostEvent(Category.SettingsChanged);
                WaitForCount(ui, "info: Please insert a key.", 2);
                Assert.Equal(1, ui.Lines.Count(l => l.StartsWith("confirm:")));

                Devices.None();
                ui.WaitFor("noDevice:");
                yes = false;
                ui.Settings.StationIDBeingUpdated = "S0A1B2C3D";
                Station("00000000", "{}");
                WaitForCount(ui, "confirm:", 2);
                WaitForCount(ui, "footer: USB Station  00000000", 1);
                Assert.Equal("", ui.Settings.StationIDBeingUpdated);
                ui.Worker.PostEvent(Category.SettingsChanged);
                WaitForCount(ui, "footer: USB Station  00000000", 2);
                Assert.Equal(2, ui.Lines.Count(l => l.StartsWith("confirm:")));
            });
        }

        [Fact]
        public void LongRequestsAndRepliesAreFramedAcrossReportsUnderTheirCrc()
        {
            Station("0A1B2C3D", "{ \"version\": 9, \"key\": " + Key + " }");
            DeviceLink link;
            HidStation station = Open(out link);
            try
            {
                // 5000 bytes go out as three chunk requests of up to 2048 payload bytes.
                byte[] image = new byte[5000];
                Encoding.ASCII.GetBytes("HIDStation11").CopyTo(image, 4000);
                station.WriteFirmware(image);
                // The key's HTTP request head comes back over several reports.
                Packet request = new Packet(85, 0) { Sequence = 0xFF28, SmartSequence = 7, Payload = new byte[] { 0x28, 0xFF } };
                Packet reply = NewSession(link).SendCommand(request);
                Assert.StartsWith("POST /endpoint/key/events", Encoding.ASCII.GetString(reply.Payload, 2, reply.Payload.Length - 2));
                Assert.True(reply.Payload.Length > 40);
                station.Disconnect();
                station = Open(out link);
                Assert.Equal(11, station.GetVersion().FirmwareVersion);
            }
            finally
            {
                link.Close();
                Devices.None();
            }
        }

        private static ProtocolSession NewSession(DeviceLink link)
        {
            return HidStation.Connect(link, Thread.Sleep, p => { });
        }

        [Fact]
        public void AGarbledReplyIsResentWithinTheAttemptsAndAlwaysGarbledIsMalformed()
        {
            Station("0A1B2C3D", "{ \"noisy\": 2 }");
            DeviceLink link = new DeviceLink(DeviceLink.Find(328).GetPath());
            try
            {
                ProtocolSession session = NewSession(link);
                for (int i = 0; i < 4; i++)
                {
                    Assert.Equal(" 0A1B2C3D", new DeviceId(session.SendCommand(new Packet(3, 0)).Payload, 0).ToSerialString(' '));
                }
                Station("0A1B2C3D", "{ \"noisy\": 1 }");
                Assert.Throws<MalformedResponseException>(() => session.SendCommand(new Packet(3, 0)));
                // A refused request is not resent and names the station's error.
                Station("0A1B2C3D", "{}");
                Assert.Contains("a serial is 4 bytes", Assert.Throws<CodedException>(() => session.SendCommand(new Packet(4, 0) { Payload = new byte[3] })).Message);
            }
            finally
            {
                link.Close();
                Devices.None();
            }
        }

        [Fact]
        public void KeyEventsAreAckedAndReportedWhileWaitingAndBeforeACommand()
        {
            Station("0A1B2C3D", "{}");
            DeviceLink link;
            HidStation station = Open(out link);
            try
            {
                Assert.Null(station.WaitForKey(300));
                Station("0A1B2C3D", "{ \"key\": " + Key + " }");
                Assert.Equal("K1A2B3C4D", station.WaitForKey(3000).ToSerialString('K'));
                // Acked: the station does not send it again.
                Assert.Null(link.ReadReport(800));
                Assert.False(station.WaitForKeyRemoval(300));

                Station("0A1B2C3D", "{}");
                // The drain before a command takes the key-off event.
                station.Transmit(new byte[] { 0x0A, 0x1B, 0x2C, 0x3D });
                Assert.True(station.WaitForKeyRemoval(0));
                Assert.Null(link.ReadReport(800));
            }
            finally
            {
                link.Close();
                Devices.None();
            }
        }
    }
}
