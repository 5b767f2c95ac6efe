using System;
using System.Linq;
using Codec;
using NordeVel.Tests.Support;
using Xunit;

namespace NordeVel.Tests
{
    [Collection("Worker")]
    public class DeviceLayerTests
    {
        [Fact]
        public void OnlyTheAskedProductIdsAreListed()
        {
            Devices.Set("{ \"pid\": 374, \"serial\": \"S1\" }, { \"pid\": 999, \"serial\": \"S2\" }");
            Assert.Equal(new[] { 374 }, DeviceLink.Query(new[] { 374, 328 }).Select(d => d.GetProductId()).ToArray());
            Assert.Empty(DeviceLink.Query(new[] { 328 }));
            Assert.Null(DeviceLink.Find(999 + 1));
            // Unlike Query, this lists every device whatever its product id.
            Assert.Equal(2, DeviceEnumerator.EnumerateDevices().Count);
        }

        [Fact]
        public void AReadWithNothingToReadTimesOutAndAnUnpluggedDeviceFails()
        {
            Devices.Set("{ \"pid\": 374, \"serial\": \"S1\" }");
            DeviceLink link = new DeviceLink(DeviceLink.Find(374).GetPath());
            Assert.Null(link.ReadReport(100));
            Devices.None();
            // Enumerating again reads the device state afresh, so the next read sees that the
            // device is gone.
            DeviceLink.Query(new[] { 374 });
            Assert.ThrowsAny<DeviceException>(() => link.ReadReport(100));
            link.Close();
        }

        [Fact]
        public void TheWorkerAsksToUnplugAllButOneAndChecksTheDrivesForAnOldStation()
        {
            Devices.Set("{ \"pid\": 374, \"serial\": \"S1\" }, { \"pid\": 374, \"serial\": \"S2\" }");
            ScriptedUI ui = new ScriptedUI();
            ui.Settings.ServerURL = "https://127.0.0.1:1/";
            ui.Start();
            ui.WaitFor("warning: More than one USB communicator was found");
            // Once only one communicator is left, the worker can go on to the station check.
            Devices.Set("{ \"pid\": 374, \"serial\": \"S1\" }");
            ui.WaitFor("info: A USB station with old firmware was found.");
            ui.Stop();
            // Later tests in the Worker collection start with no devices plugged in.
            Devices.None();
        }
    }
}
