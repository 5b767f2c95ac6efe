/*
 * Creates an empty shared settings file beside the running executable and grants full control on
 * it to every logged-on user. Main prompts for confirmation, then builds the path through
 * getSettingsFile and getExecutableDirectory. It creates the file only if it is absent. Any
 * exception is printed, and the program waits for ENTER before exiting.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Security.AccessControl;

namespace NordeVelEnableSharedSettings
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("This program enables all users on this computer to share the same NordeVel2 issue credentials.");
            Console.WriteLine("Press ENTER to continue or Ctrl+C to cancel");
            Console.ReadLine();
            try
            {
                // The path comes from the assembly's location, not the working directory, so
                // launching the program from another folder still targets its own folder.
                string settingsFile = getSettingsFile();
                
                // An existing file keeps its contents and permissions, so a rerun only reports the
                // path.
                if (File.Exists(settingsFile))
                {
                    Console.WriteLine("File already exists: " + settingsFile);
                }
                else
                {
                    Console.WriteLine("Creating: " + settingsFile);

                    // http://codereview.stackexchange.com/questions/123552/set-full-control-permissions-on-file
                    // "The Authenticated Users group includes all users whose identities were authenticated when they logged on"
                    // This is better than "Everyone" which includes remote users.
                    SecurityIdentifier everyone = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
                    FileSecurity security = new FileSecurity();
                    security.AddAccessRule(new FileSystemAccessRule(everyone, FileSystemRights.FullControl, AccessControlType.Allow));

                    // Close releases the handle at once, leaving a zero-byte file that carries the
                    // single allow rule.
                    File.Create(settingsFile, 1024, FileOptions.None, security).Close();
                    Console.WriteLine("Success.  Please restart NordeVel");
                }
            }
            catch (Exception e)
            {
                // Failures such as lacking write access to the program folder are printed, and the
                // closing prompt still runs.
                Console.WriteLine(e);
            }
            Console.WriteLine("Press ENTER to quit");
            Console.ReadLine();
        }

        static string getExecutableDirectory()
        {
            return Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath);
        }
        
        static string getSettingsFile()
        {
            // With a hard-coded backslash separator, C:\Tools yields
            // C:\Tools\shared-settings.json.
            return getExecutableDirectory() + "\\shared-settings.json";
        }
    }
}
