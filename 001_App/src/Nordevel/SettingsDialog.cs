namespace Nordevel
{
    using System.Windows.Forms;

    /// <summary>
    /// Edits the lasting settings: server URL, account, communicator IDs and issue password.
    /// </summary>
    internal class SettingsDialog : Form
    {
        private readonly TextBox serverURL = new TextBox();
        private readonly TextBox account = new TextBox();
        private readonly TextBox commID = new TextBox();
        private readonly TextBox usbKeyCommID = new TextBox();
        private readonly TextBox issuePassword = new TextBox();
        private readonly TableLayoutPanel table = new TableLayoutPanel();

        public SettingsDialog()
        {
            Text = I18N._T("settings.title");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            // Column 0 holds the labels and column 1 the boxes. RowCount grows by one per Row, so
            // the buttons land in the row after the last field.
            table.ColumnCount = 2;
            table.AutoSize = true;
            table.Padding = new Padding(10);
            Properties.Settings settings = Properties.Settings.Default;
            Row("settings.serverURL", serverURL, settings.ServerURL);
            Row("settings.account", account, settings.ServerAccount);
            Row("settings.NordeVel2CommID", commID, settings.NordeVel2CommID);
            Row("settings.USBKeyCommID", usbKeyCommID, settings.USBKeyCommID);
            Row("settings.issuePassword", issuePassword, settings.issuePassword);
            // Only the display is masked; the text is saved as entered.
            issuePassword.UseSystemPasswordChar = true;

            Button ok = new Button();
            ok.Text = I18N._T("ok");
            // Each button's DialogResult closes the modal dialog with that result. MainForm calls
            // Save only on OK.
            ok.DialogResult = DialogResult.OK;
            Button cancel = new Button();
            cancel.Text = I18N._T("cancel");
            cancel.DialogResult = DialogResult.Cancel;
            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.AutoSize = true;
            buttons.Controls.AddRange(new Control[] { ok, cancel });
            table.Controls.Add(buttons, 1, table.RowCount);
            AcceptButton = ok;
            CancelButton = cancel;

            Controls.Add(table);
        }

        private void Row(string key, TextBox box, string value)
        {
            Label label = new Label();
            label.Text = I18N._T(key);
            label.AutoSize = true;
            label.Anchor = AnchorStyles.Left;
            // The box starts with the stored value. Save writes all five fields back, changed or
            // not.
            box.Text = value;
            box.Width = 320;
            table.Controls.Add(label, 0, table.RowCount);
            table.Controls.Add(box, 1, table.RowCount);
            // Raised only after both controls are placed, so a label and its box share one row.
            table.RowCount++;
        }

        /// <summary>
        /// Keeps the entries for this and later runs.
        /// </summary>
        public void Save()
        {
            Properties.Settings settings = Properties.Settings.Default;
            settings.ServerURL = serverURL.Text;
            settings.ServerAccount = account.Text;
            settings.NordeVel2CommID = commID.Text;
            settings.USBKeyCommID = usbKeyCommID.Text;
            settings.issuePassword = issuePassword.Text;
            // MainForm calls this under settingsLock, then tells the worker the settings changed.
            settings.Save();
        }
    }
}
