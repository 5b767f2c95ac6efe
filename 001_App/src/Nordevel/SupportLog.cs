namespace Nordevel
{
    using System;
    using System.IO;

    /// <summary>
    /// The support log: time-stamped lines appended to NordeVel/support.log in the user's
    /// application data. Any thread may write.
    /// </summary>
    public static class SupportLog
    {
        private static readonly object fileLock = new object();
        private static readonly string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NordeVel", "support.log");

        /// <summary>
        /// Writes msg when logToLog is true. enclosing_event leaves the line as it is.
        /// </summary>
        public static void log(string msg, bool logToLog = true, bool enclosing_event = false)
        {
            if (!logToLog)
            {
                return;
            }
            lock (fileLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + msg + Environment.NewLine);
            }
        }

        public static void log(Exception ex)
        {
            log(ex.ToString());
        }
    }
}
