namespace Nordevel
{
    using System;
    using System.Drawing;
    using System.Text.RegularExpressions;
    using System.Windows.Forms;
    using App.Server.Faults;
    using Codec;

    /// <summary>
    /// The main window and the worker's only view of the user. The worker calls the wrk* members
    /// from its own thread; each hands its work to the UI thread with BeginInvoke and returns at
    /// once, so the worker never waits on the window while the window waits on the worker's
    /// event queue. The buttons of a prompt post the AppEvent its caller waits for.
    /// </summary>
    public class MainForm : Form, WorkerUpdateUI
    {
        /// <summary>
        /// Created in the constructor and started only in OnLoad.
        /// </summary>
        private readonly UsbWorker worker;

        // Guards what getSettingsFromUI reads on worker threads.
        private readonly object settingsLock = new object();
        /// <summary>
        /// These three fields are read and written only under settingsLock.
        /// </summary>
        private bool captureKeySyslog;
        private bool forceBluetoothRadioFirmwareUpdate;
        private string stationIDBeingUpdated = "";

        // Builds the answer of the open prompt from the button pressed (true: OK, false: the
        // second button); null while no prompt is open.
        private Func<bool, AppEvent> answer;
        // Set while the digits prompt is open: OK is enabled only for a matching entry.
        private Regex digitsPattern;

        private readonly Label messageLabel = new Label();
        private readonly Label detailLabel = new Label();
        private readonly ProgressBar progressBar = new ProgressBar();
        private readonly PictureBox pictureBox = new PictureBox();
        private readonly Label inputLabel = new Label();
        private readonly TextBox inputBox = new TextBox();
        private readonly Label passwordLabel = new Label();
        private readonly TextBox passwordBox = new TextBox();
        private readonly CheckBox skipBox = new CheckBox();
        private readonly CheckBox neverBox = new CheckBox();
        private readonly Button okButton = new Button();
        private readonly Button secondButton = new Button();
        // Dismisses an error; unlike a prompt, an error stays open through wrkCloseDialogs.
        private readonly Button dismissButton = new Button();
        private readonly Button cancelButton = new Button();
        private readonly Label footerLabel = new Label();
        private readonly Label batteryLabel = new Label();
        private readonly ToolTip toolTip = new ToolTip();
        private readonly ToolStripMenuItem reverseRFIDItem;
        private readonly ToolStripMenuItem useUSBKeyItem;
        private readonly ToolStripMenuItem captureKeySyslogItem;
        private readonly ToolStripMenuItem forceBluetoothItem;

        public MainForm(string version)
        {
            // The worker starts in OnLoad, once the window handle exists. BeginInvoke in OnUI
            // needs that handle.
            worker = new UsbWorker(this, version);

            Text = "NordeVel " + version;
            ClientSize = new Size(520, 420);
            StartPosition = FormStartPosition.CenterScreen;

            messageLabel.Font = new Font(Font.FontFamily, 12f, FontStyle.Bold);
            foreach (Label label in new Label[] { messageLabel, detailLabel, inputLabel, passwordLabel, footerLabel, batteryLabel })
            {
                label.AutoSize = true;
                label.MaximumSize = new Size(490, 0);
            }
            progressBar.Width = 490;
            pictureBox.SizeMode = PictureBoxSizeMode.AutoSize;
            inputBox.Width = 240;
            // digitsPattern is null for every prompt but the digits one, so typing leaves OK alone
            // there.
            inputBox.TextChanged += (s, e) => { if (digitsPattern != null) okButton.Enabled = digitsPattern.IsMatch(inputBox.Text); };
            passwordBox.Width = 240;
            passwordBox.UseSystemPasswordChar = true;
            skipBox.AutoSize = true;
            neverBox.AutoSize = true;
            neverBox.Text = I18N._T("never.check.for.updates");
            okButton.Click += (s, e) => Answer(true);
            secondButton.Click += (s, e) => Answer(false);
            dismissButton.Text = I18N._T("ok");
            // The button hides itself before posting, so one error posts one ErrorDismissed.
            dismissButton.Click += (s, e) => { dismissButton.Visible = false; worker.PostEvent(Category.ErrorDismissed); };
            cancelButton.Text = I18N._T("cancel");
            // Cancel is always posted, with or without an open prompt.
            cancelButton.Click += (s, e) => worker.PostCancel();
            // Enter presses OK. Answer ignores it while no prompt is open, because answer is then
            // null.
            AcceptButton = okButton;

            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.AutoSize = true;
            buttons.Controls.AddRange(new Control[] { okButton, secondButton, dismissButton, cancelButton });

            FlowLayoutPanel body = new FlowLayoutPanel();
            body.Dock = DockStyle.Fill;
            body.FlowDirection = FlowDirection.TopDown;
            body.WrapContents = false;
            body.AutoScroll = true;
            body.Padding = new Padding(10);
            body.Controls.AddRange(new Control[] { messageLabel, detailLabel, progressBar, pictureBox, inputLabel, inputBox, passwordLabel, passwordBox, skipBox, neverBox, buttons });

            footerLabel.Dock = DockStyle.Bottom;
            footerLabel.Padding = new Padding(10, 4, 10, 4);
            batteryLabel.Dock = DockStyle.Bottom;
            batteryLabel.Padding = new Padding(10, 0, 10, 4);

            Properties.Settings settings = Properties.Settings.Default;
            ToolStripMenuItem options = new ToolStripMenuItem(I18N._T("menu.options"));
            // The first two options are saved for later runs. The other two live only in this run
            // and start unchecked.
            reverseRFIDItem = Option(options, "menu.option.reverseRFID", settings.reverseRFIDBytes, () => { settings.reverseRFIDBytes = reverseRFIDItem.Checked; settings.Save(); });
            useUSBKeyItem = Option(options, "menu.option.useUSBKeyForLockProgramming", settings.useUSBKeyForLockProgramming, () => { settings.useUSBKeyForLockProgramming = useUSBKeyItem.Checked; settings.Save(); });
            captureKeySyslogItem = Option(options, "menu.option.captureKeySyslog", false, () => captureKeySyslog = captureKeySyslogItem.Checked);
            forceBluetoothItem = Option(options, "menu.option.forceBluetoothRadioFirmwareUpdate", false, () => forceBluetoothRadioFirmwareUpdate = forceBluetoothItem.Checked);
            MenuStrip menu = new MenuStrip();
            menu.Items.Add(new ToolStripMenuItem(I18N._T("menu.settings"), null, (s, e) => ShowSettings()));
            menu.Items.Add(options);
            menu.Items.Add(new ToolStripMenuItem(I18N._T("menu.checkUsbDrives"), null, (s, e) => worker.PostEvent(Category.CheckUsbDrives)));
            menu.Items.Add(new ToolStripMenuItem(I18N._T("exit"), null, (s, e) => Close()));
            MainMenuStrip = menu;

            // Docking runs from the last control added to the first, so the body fills what the
            // menu and the footer leave.
            Controls.Add(body);
            Controls.Add(batteryLabel);
            Controls.Add(footerLabel);
            Controls.Add(menu);

            // An empty message with no prompt, progress bar, picture or dismiss button.
            ShowMessage("", SystemColors.ControlText, "");
            batteryLabel.Visible = false;
        }

        /// <summary>
        /// A checkable item of the Options menu; changed runs under the settings lock.
        /// </summary>
        private ToolStripMenuItem Option(ToolStripMenuItem options, string key, bool isChecked, Action changed)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(I18N._T(key));
            item.CheckOnClick = true;
            // Checked is set before the handler is hooked up. Setting the start state therefore
            // runs no changed action, which here would read an item field not yet assigned.
            item.Checked = isChecked;
            item.CheckedChanged += (s, e) => { lock (settingsLock) { changed(); } };
            options.DropDownItems.Add(item);
            return item;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            worker.Start();
        }

        /// <summary>
        /// The window stays until the worker has stopped: closing asks it to stop, and
        /// wrkStopped closes the window again.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!worker.IsStopped())
            {
                // The close is refused and a stop is asked for. wrkStopped closes the window again
                // once the worker is done.
                e.Cancel = true;
                worker.PostStopRequest();
                return;
            }
            base.OnFormClosing(e);
        }

        private void ShowSettings()
        {
            using (SettingsDialog dialog = new SettingsDialog())
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    lock (settingsLock)
                    {
                        // Saved under the lock, so getSettingsFromUI on the worker thread never
                        // sees some new fields mixed with old ones.
                        dialog.Save();
                    }
                    // Starts the worker's pass over, with the new settings.
                    worker.PostEvent(Category.SettingsChanged);
                }
            }
        }

        private void OnUI(Action action)
        {
            // Actions run on the UI thread in the order they were queued, so a later wrk call's
            // view replaces an earlier one.
            BeginInvoke(action);
        }

        /// <summary>
        /// Shows a message in place of what the window showed, and closes an open prompt.
        /// </summary>
        private void ShowMessage(string message, Color color, string detail)
        {
            // Clearing answer here means a prompt replaced by a message can no longer post its
            // event.
            HidePrompt();
            messageLabel.Text = message;
            messageLabel.ForeColor = color;
            detailLabel.Text = detail ?? "";
            detailLabel.ForeColor = SystemColors.ControlText;
            progressBar.Visible = false;
            pictureBox.Visible = false;
            dismissButton.Visible = false;
        }

        private void HidePrompt()
        {
            answer = null;
            digitsPattern = null;
            // The digits prompt may have disabled OK. Every later prompt starts with it enabled.
            okButton.Enabled = true;
            foreach (Control c in new Control[] { okButton, secondButton, inputLabel, inputBox, passwordLabel, passwordBox, skipBox, neverBox })
            {
                c.Visible = false;
            }
        }

        /// <summary>
        /// Opens a prompt under the message shown: an OK button and, unless secondText is null, a
        /// second one.
        /// </summary>
        private void Ask(string okText, string secondText, Func<bool, AppEvent> answer)
        {
            okButton.Text = okText;
            okButton.Visible = true;
            secondButton.Text = secondText ?? "";
            secondButton.Visible = secondText != null;
            this.answer = answer;
        }

        private void ShowInput(string text, bool masked)
        {
            inputBox.Text = text ?? "";
            inputBox.UseSystemPasswordChar = masked;
            // Restores the TextBox default, because the digits prompt narrows it.
            inputBox.MaxLength = 32767;
            inputBox.Visible = true;
            inputBox.Focus();
            inputBox.SelectAll();
        }

        private void Answer(bool ok)
        {
            Func<bool, AppEvent> build = answer;
            if (build == null)
            {
                return;
            }
            // The event is built before HidePrompt, while the input boxes and checkboxes still
            // hold what the user entered. Clearing answer makes a second click post nothing.
            AppEvent e = build(ok);
            HidePrompt();
            worker.PostEvent(e);
        }

        /// <summary>
        /// Returns a snapshot copy taken under the lock. Later changes do not reach it.
        /// </summary>
        public SettingsFromUI getSettingsFromUI()
        {
            lock (settingsLock)
            {
                Properties.Settings settings = Properties.Settings.Default;
                SettingsFromUI result = new SettingsFromUI();
                result.ServerURL = settings.ServerURL;
                result.ServerAccount = settings.ServerAccount;
                result.NordeVel2CommID = settings.NordeVel2CommID;
                result.USBKeyCommID = settings.USBKeyCommID;
                result.issuePassword = settings.issuePassword;
                result.reverseRFIDBytes = settings.reverseRFIDBytes;
                result.useUSBKeyForLockProgramming = settings.useUSBKeyForLockProgramming;
                result.StationIDBeingUpdated = stationIDBeingUpdated;
                result.captureKeySyslog = captureKeySyslog;
                result.forceBluetoothRadioFirmwareUpdate = forceBluetoothRadioFirmwareUpdate;
                return result;
            }
        }

        public void wrkUpdateServerAccount(string accountName)
        {
            lock (settingsLock)
            {
                Properties.Settings.Default.ServerAccount = accountName;
                Properties.Settings.Default.Save();
            }
        }

        public void wrkUpdateStationIDBeingUpdated(string stationID)
        {
            lock (settingsLock)
            {
                stationIDBeingUpdated = stationID;
            }
        }

        public void clearSettingsFromUIFlag(string fieldName)
        {
            lock (settingsLock)
            {
                // Any other field name changes no flag, but the menu is still synced below.
                if (fieldName == "captureKeySyslog")
                {
                    captureKeySyslog = false;
                }
                else if (fieldName == "forceBluetoothRadioFirmwareUpdate")
                {
                    forceBluetoothRadioFirmwareUpdate = false;
                }
            }
            // Setting Checked runs the item's handler, which takes settingsLock again on this
            // thread. Monitor locks are reentrant, and the handler writes back the value just
            // read.
            OnUI(() =>
            {
                lock (settingsLock)
                {
                    captureKeySyslogItem.Checked = captureKeySyslog;
                    forceBluetoothItem.Checked = forceBluetoothRadioFirmwareUpdate;
                }
            });
        }

        public void wrkProgress(string title, string detail)
        {
            OnUI(() =>
            {
                // ShowMessage hides the progress bar. A new title keeps the bar as it was.
                bool bar = progressBar.Visible;
                ShowMessage(title, SystemColors.ControlText, detail);
                progressBar.Visible = bar;
            });
        }

        public void wrkProgressIncrement(int done, int total)
        {
            OnUI(() =>
            {
                // Maximum is set before Value, and Value is clamped to it: done 12 with total 10
                // shows 10 of 10.
                progressBar.Maximum = total;
                progressBar.Value = Math.Min(done, total);
                progressBar.Visible = true;
            });
        }

        public void wrkShowInfo(string msg)
        {
            OnUI(() => ShowMessage(msg, SystemColors.ControlText, ""));
        }

        public void wrkShowWarning(string msg)
        {
            OnUI(() => ShowMessage(msg, Color.DarkOrange, ""));
        }

        public void wrkShowError(string msg)
        {
            OnUI(() =>
            {
                ShowMessage(msg, Color.Red, "");
                // Set after ShowMessage, which hides the dismiss button.
                dismissButton.Visible = true;
            });
        }

        public void wrkShowConfirm(string question, string okText, string cancelText)
        {
            OnUI(() =>
            {
                ShowMessage(question, SystemColors.ControlText, "");
                // OK posts Confirmed true and the second button posts false.
                Ask(okText, cancelText, ok => new AppEvent(Category.Confirmation) { Confirmed = ok });
            });
        }

        public void wrkShowConfirmUpdate(string msg, string downloadText, string laterText, string skipText, string newVersion)
        {
            OnUI(() =>
            {
                ShowMessage(msg, SystemColors.ControlText, "");
                Ask(downloadText, laterText, ok =>
                {
                    // The skip and never choices are saved whichever button is pressed.
                    lock (settingsLock)
                    {
                        if (skipBox.Checked)
                        {
                            Properties.Settings.Default.skipUpdate = newVersion;
                        }
                        if (neverBox.Checked)
                        {
                            Properties.Settings.Default.skipUpdateChkBox = true;
                        }
                        Properties.Settings.Default.Save();
                    }
                    return new AppEvent(Category.Confirmation) { Confirmed = ok };
                });
                // Both boxes start unchecked each time the update prompt opens.
                skipBox.Text = skipText;
                skipBox.Checked = false;
                skipBox.Visible = true;
                neverBox.Checked = false;
                neverBox.Visible = true;
            });
        }

        public void wrkShowChooseFolderDialog(string title)
        {
            OnUI(() =>
            {
                using (FolderBrowserDialog dialog = new FolderBrowserDialog())
                {
                    dialog.Description = title;
                    // The modal dialog runs inside the queued action, so the worker does not wait
                    // on it. Cancelling or closing the dialog posts a cancel.
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                    {
                        worker.PostEvent(new AppEvent(Category.FolderChosen) { Data = dialog.SelectedPath });
                    }
                    else
                    {
                        worker.PostCancel();
                    }
                }
            });
        }

        public void wrkPromptForDigits(string prompt, string previousValue, int minDigits, int maxDigits, object reserved, bool masked, string errorText)
        {
            OnUI(() =>
            {
                ShowMessage(prompt, SystemColors.ControlText, errorText);
                // ShowMessage resets the detail to the normal color; the error text is shown in
                // red.
                detailLabel.ForeColor = Color.Red;
                Ask(I18N._T("ok"), null, ok => new AppEvent(Category.DigitsEntered) { Code = inputBox.Text });
                ShowInput(previousValue, masked);
                // Set after ShowInput, which resets the limit to 32767.
                inputBox.MaxLength = maxDigits;
                // With min 4 and max 6 the pattern is "^[0-9]{4,6}$". It accepts "1234" and
                // "123456" and rejects "123" and "12a4".
                digitsPattern = new Regex("^[0-9]{" + minDigits + "," + maxDigits + "}$");
                // A previous value that already matches leaves OK enabled from the start.
                okButton.Enabled = digitsPattern.IsMatch(inputBox.Text);
            });
        }

        public void wrkPromptForText(WuiTextPromptParams p)
        {
            OnUI(() =>
            {
                ShowMessage(p.title, SystemColors.ControlText, p.detail);
                Ask(p.btnOK, null, ok => new AppEvent(Category.TextEntered) { Token = inputBox.Text });
                ShowInput("", false);
            });
        }

        public void wrkPromptProxyAuth(string proxyHost, ProxySettings suggestion)
        {
            OnUI(() =>
            {
                ShowMessage(I18N._T("proxy.login", proxyHost), SystemColors.ControlText, "");
                // Extra carries the user name and Text carries the password.
                Ask(I18N._T("ok"), null, ok => new AppEvent(Category.ProxyLogin) { Extra = inputBox.Text, Text = passwordBox.Text });
                inputLabel.Text = I18N._T("proxy.user");
                inputLabel.Visible = true;
                ShowInput(suggestion != null ? suggestion.user : "", false);
                passwordLabel.Text = I18N._T("proxy.password");
                passwordLabel.Visible = true;
                passwordBox.Text = suggestion != null ? suggestion.pass : "";
                passwordBox.Visible = true;
            });
        }

        public void wrkKeyReady(string msg, bool keyDisabled)
        {
            OnUI(() => ShowMessage(msg, keyDisabled ? Color.Red : Color.Green, ""));
        }

        public void wrkUpdateFooter(string text, UIBatteryInfo battery)
        {
            OnUI(() =>
            {
                footerLabel.Text = text;
                // A null battery hides the label; its text and tooltip are left as they were.
                batteryLabel.Visible = battery != null;
                if (battery != null)
                {
                    batteryLabel.Text = I18N._T("battery", battery.percent);
                    toolTip.SetToolTip(batteryLabel, battery.tooltipMessage);
                }
            });
        }

        public void wrkNoDevice(string msg)
        {
            OnUI(() => ShowMessage(msg, SystemColors.ControlText, ""));
        }

        public void wrkWaitUSBCKeyForLockProgramming()
        {
            OnUI(() => ShowMessage(I18N._T("usbcLockProg.waitForKey"), SystemColors.ControlText, ""));
        }

        public void wrkCloseDialogs()
        {
            // Only the prompt closes. The message and an error's dismiss button stay.
            OnUI(HidePrompt);
        }

        public void wrkStopped()
        {
            // Close goes through OnFormClosing again, which lets it through only once IsStopped is
            // true.
            OnUI(Close);
        }

        public void wrkFocusApp()
        {
            OnUI(() =>
            {
                if (WindowState == FormWindowState.Minimized)
                {
                    WindowState = FormWindowState.Normal;
                }
                Activate();
            });
        }

        public void wrkGeneric(string msg, Bitmap picture)
        {
            OnUI(() =>
            {
                ShowMessage(msg, SystemColors.ControlText, "");
                pictureBox.Image = picture;
                // A null picture hides the box.
                pictureBox.Visible = picture != null;
            });
        }

        /// <summary>
        /// Shows a scanned card. What flag means is not known from the callers; it is not shown.
        /// </summary>
        public void wrkReadyForRFID(string title, string displayId, string details, bool flag)
        {
            OnUI(() => ShowMessage(title, SystemColors.ControlText, displayId + "\n" + details));
        }

        public void wrkShowFobDetails(string label, string description, string summary, double batteryVolts)
        {
            // The voltage has two decimals: 3.1 shows as "3.10v".
            OnUI(() => ShowMessage(label, SystemColors.ControlText, description + "\n" + summary + "\n" + batteryVolts.ToString("0.00") + "v"));
        }
    }
}
