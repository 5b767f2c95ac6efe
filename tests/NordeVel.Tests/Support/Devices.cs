using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace NordeVel.Tests.Support
{
    /// <summary>
    /// The simulated devices of this test process: one state file, named in NORDEVEL_DEVICES before any
    /// device is looked for. Set writes the "devices" list (JSON text).
    /// </summary>
    public static class Devices
    {
        public static readonly string StateFile = Init();

        private static string Init()
        {
            string file = Path.Combine(Path.GetTempPath(), "nv-devices-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(file, "{ \"devices\": [] }");
            Environment.SetEnvironmentVariable("NORDEVEL_DEVICES", file);
            return file;
        }

        public static void Set(string devicesJson)
        {
            File.WriteAllText(StateFile, "{ \"devices\": [ " + devicesJson + " ] }");
            // Read at once, so a device taken out here is unplugged even if nothing scans before the next Set.
            Codec.DeviceLink.Query(new int[0]);
        }

        public static void None()
        {
            Set("");
        }

        /// <summary>
        /// Forgets the stored credentials and certificate pins (the per-user registry key).
        /// </summary>
        public static void ForgetCredentials()
        {
            Registry.CurrentUser.DeleteSubKeyTree("Software\\NordeVel", false);
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "shared-settings.json"));
        }
    }

    /// <summary>
    /// Tests that use devices, the server stand-in or the credential store run one at a time.
    /// </summary>
    [CollectionDefinition("Worker", DisableParallelization = true)]
    public class WorkerCollection
    {
    }
}
