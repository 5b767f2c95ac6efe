using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using App.Server.Faults;
using Codec;
using Nordevel;

namespace NordeVel.Tests.Support
{
    /// <summary>
    /// The window as the worker sees it: every wrk* call is recorded as one line "name: arg|arg|...",
    /// and each prompt is answered by Answer (null: left unanswered) through the worker's event queue,
    /// as the real window does.
    /// </summary>
    public class ScriptedUI : WorkerUpdateUI
    {
        /// <summary>
        /// The worker thread records lines while the test thread reads them; every access goes
        /// through this lock.
        /// </summary>
        private readonly List<string> lines = new List<string>();
        public SettingsFromUI Settings = new SettingsFromUI();
        public UsbWorker Worker;
        public Func<string, AppEvent> Answer = line => null;

        public List<string> Lines
        {
            // Returns a copy, so callers can enumerate it while the worker keeps recording.
            get { lock (lines) { return lines.ToList(); } }
        }

        /// <summary>
        /// Waits until a recorded line contains text; fails the test after timeoutMs.
        /// </summary>
        public string WaitFor(string text, int timeoutMs = 20000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Polls every 50 ms; on timeout, the exception lists every line seen.
            while (watch.ElapsedMilliseconds < timeoutMs)
            {
                string found = Lines.FirstOrDefault(l => l.Contains(text));
                if (found != null)
                {
                    return found;
                }
                Thread.Sleep(50);
            }
            throw new TimeoutException("no UI line with \"" + text + "\"; seen:\n" + string.Join("\n", Lines));
        }

        public bool Saw(string text)
        {
            return Lines.Any(l => l.Contains(text));
        }

        /// <summary>
        /// A UsbWorker on this UI, started.
        /// </summary>
        public UsbWorker Start()
        {
            Worker = new UsbWorker(this, "2.44.4.0");
            Worker.Start();
            return Worker;
        }

        /// <summary>
        /// Asks the worker to stop and waits until it has.
        /// </summary>
        public void Stop()
        {
            // Stop before Start does nothing.
            if (Worker != null)
            {
                Worker.PostStopRequest();
                Stopwatch watch = Stopwatch.StartNew();
                // Gives up after 20 s without failing; tests that need the stop call IsStopped
                // themselves.
                while (!Worker.IsStopped() && watch.ElapsedMilliseconds < 20000)
                {
                    Thread.Sleep(50);
                }
            }
        }

        private void Record(string name, params object[] args)
        {
            // Null arguments are recorded as empty, so the line keeps its separators.
            string line = name + ": " + string.Join("|", args.Select(a => a == null ? "" : a.ToString()));
            lock (lines)
            {
                lines.Add(line);
            }
        }

        private void Prompt(string name, params object[] args)
        {
            Record(name, args);
            AppEvent answer = Answer(Lines.Last());
            if (answer != null)
            {
                // Capturing the worker here makes the answer go to the worker that asked, even if
                // Start later replaces Worker.
                UsbWorker worker = Worker;
                // Posting from another thread lets the prompt call return before the answer is
                // queued, as with a real dialog.
                new Thread(() => worker.PostEvent(answer)).Start();
            }
        }

        public static AppEvent Digits(string code) { return new AppEvent(Category.DigitsEntered) { Code = code }; }
        public static AppEvent Confirm(bool yes) { return new AppEvent(Category.Confirmation) { Confirmed = yes }; }
        public static AppEvent Folder(string path) { return new AppEvent(Category.FolderChosen) { Data = path }; }
        public static AppEvent Text(string token) { return new AppEvent(Category.TextEntered) { Token = token }; }
        public static AppEvent ProxyLogin(string user, string password) { return new AppEvent(Category.ProxyLogin) { Extra = user, Text = password }; }
        public static AppEvent Cancel() { return new AppEvent(Category.Cancel); }

        public SettingsFromUI getSettingsFromUI() { return Settings; }
        public void wrkProgress(string title, string detail) { Record("progress", title, detail); }
        public void wrkProgressIncrement(int done, int total) { Record("increment", done, total); }
        public void wrkShowInfo(string msg) { Record("info", msg); }
        public void wrkShowWarning(string msg) { Record("warning", msg); }
        public void wrkShowError(string msg) { Record("error", msg); }
        public void wrkShowConfirm(string question, string okText, string cancelText) { Prompt("confirm", question, okText, cancelText); }
        /// <summary>
        /// Only the message and the version are recorded; the button texts are dropped.
        /// </summary>
        public void wrkShowConfirmUpdate(string msg, string downloadText, string laterText, string skipText, string newVersion) { Prompt("update", msg, newVersion); }
        public void wrkShowChooseFolderDialog(string title) { Prompt("folder", title); }
        public void wrkPromptForDigits(string prompt, string previousValue, int minDigits, int maxDigits, object reserved, bool masked, string errorText) { Prompt("digits", prompt, previousValue, minDigits, maxDigits, masked, errorText); }
        public void wrkPromptForText(WuiTextPromptParams p) { Prompt("text", p.title, p.detail); }
        public void wrkPromptProxyAuth(string proxyHost, ProxySettings suggestion) { Prompt("proxy", proxyHost); }
        public void wrkKeyReady(string msg, bool keyDisabled) { Record("keyReady", msg, keyDisabled); }
        /// <summary>
        /// The battery shows as a percentage, or as empty when there is none.
        /// </summary>
        public void wrkUpdateFooter(string text, UIBatteryInfo battery) { Record("footer", text, battery == null ? "" : battery.percent + "%"); }
        public void wrkNoDevice(string msg) { Record("noDevice", msg); }
        public void wrkWaitUSBCKeyForLockProgramming() { Record("waitUsbC"); }
        public void wrkCloseDialogs() { Record("closeDialogs"); }
        public void wrkStopped() { Record("stopped"); }
        public void wrkFocusApp() { }
        public void wrkGeneric(string msg, Bitmap picture) { Record("generic", msg); }
        public void wrkReadyForRFID(string title, string displayId, string details, bool flag) { Record("readyForRFID", title, displayId, details); }
        public void wrkShowFobDetails(string label, string description, string summary, double batteryVolts) { Record("fob", label, description, summary, batteryVolts); }
        /// <summary>
        /// Mirrored into the settings, so the worker reads the account back as it would from the
        /// real window.
        /// </summary>
        public void wrkUpdateServerAccount(string accountName) { Record("account", accountName); Settings.ServerAccount = accountName; }
        public void wrkUpdateStationIDBeingUpdated(string stationID) { Record("stationId", stationID); Settings.StationIDBeingUpdated = stationID; }
        /// <summary>
        /// The name must be a public bool field of SettingsFromUI; that field is set to false.
        /// </summary>
        public void clearSettingsFromUIFlag(string fieldName) { Record("clearFlag", fieldName); typeof(SettingsFromUI).GetField(fieldName).SetValue(Settings, false); }
    }
}
