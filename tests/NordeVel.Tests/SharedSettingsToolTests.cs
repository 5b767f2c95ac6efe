using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace NordeVel.Tests
{
    public class SharedSettingsToolTests
    {
        // Runs the tool as its users do (ENTER on standard input) from a temporary copy of its folder.
        static string Run(string exe)
        {
            // Under Mono, the exe is started through the mono command.
            bool mono = Type.GetType("Mono.Runtime") != null;
            var info = new ProcessStartInfo(mono ? "mono" : exe, mono ? "\"" + exe + "\"" : "")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            // Makes Mono match file paths without regard to case.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var process = Process.Start(info))
            {
                // ENTER is written twice before reading; ReadToEnd returns only once the tool
                // closes its output.
                process.StandardInput.WriteLine();
                process.StandardInput.WriteLine();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void CreatesAnEmptySettingsFileOnceAndLeavesItAfterwards()
        {
            string dir = Path.Combine(Path.GetTempPath(), "nv-shared-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // The tool creates the settings file beside its own exe, hence the copy into a fresh
            // folder.
            string source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NordeVelEnableSharedSettings.exe");
            string exe = Path.Combine(dir, Path.GetFileName(source));
            File.Copy(source, exe);
            string settings = Path.Combine(dir, "shared-settings.json");

            Assert.Contains("Success.  Please restart NordeVel", Run(exe));
            Assert.True(File.Exists(settings));
            Assert.Equal(0, new FileInfo(settings).Length);

            // A second run must leave an existing file untouched, content included.
            File.WriteAllText(settings, "{}");
            Assert.Contains("File already exists: ", Run(exe));
            Assert.Equal("{}", File.ReadAllText(settings));
            Directory.Delete(dir, true);
        }
    }
}
