using System;
using Nordevel.Properties;
using NordeVel.Tests.Support;
using Xunit;

namespace NordeVel.Tests
{
    [Collection("Worker")]
    public class ShellTests
    {
        [Fact]
        public void WithoutAServerTheWindowSaysNoServerIsSetUpAndStopsWhenAsked()
        {
            // No device is plugged in, so only the missing server can be reported.
            Devices.None();
            ScriptedUI ui = new ScriptedUI();
            ui.Start();
            ui.WaitFor("info: No server is set up");
            ui.Stop();
            Assert.True(ui.Worker.IsStopped());
            ui.WaitFor("stopped");
        }

        [Fact]
        public void ASavedServerUrlIsKeptAndTheWorkerAsksForACommunicatorOrAUsbCKey()
        {
            Settings settings = Settings.Default;
            // The saved URL is restored afterwards, because Save writes the user's real settings.
            string before = settings.ServerURL;
            try
            {
                settings.ServerURL = "https://127.0.0.1:1/";
                settings.Save();
                // The value is cleared before Reload, so only the saved value can bring it back.
                settings.ServerURL = "";
                settings.Reload();
                Assert.Equal("https://127.0.0.1:1/", settings.ServerURL);
            }
            finally
            {
                settings.ServerURL = before;
                settings.Save();
            }

            Devices.None();
            ScriptedUI ui = new ScriptedUI();
            ui.Settings.ServerURL = "https://127.0.0.1:1/";
            ui.Start();
            ui.WaitFor("noDevice: Please plug in a USB communicator");
            // Turned on while the worker runs; the worker picks the change up without a restart.
            ui.Settings.useUSBKeyForLockProgramming = true;
            ui.WaitFor("waitUsbC");
            ui.Stop();
        }
    }
}
