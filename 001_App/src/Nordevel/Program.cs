namespace Nordevel
{
    using System;
    using System.Windows.Forms;

    internal static class Program
    {
        /// <summary>
        /// Runs the main window, which runs the worker, until both have ended.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(typeof(Program).Assembly.GetName().Version.ToString()));
        }
    }
}
