namespace Nordevel
{
    using System.Drawing;

    /// <summary>
    /// The window as the worker sees it. Every member is called from a worker thread. A prompt
    /// returns at once; the user's answer comes back as an AppEvent: digits as DigitsEntered
    /// (Code), a confirm as Confirmation (Confirmed), an error dismissal as ErrorDismissed, a
    /// folder as FolderChosen (Data), a proxy login as ProxyLogin (Extra, Text), a text as
    /// TextEntered (Token).
    /// </summary>
    public interface WorkerUpdateUI : SettingsFromUIFetcher
    {
        /// <summary>
        /// A step of the work; detail may be empty or null.
        /// </summary>
        void wrkProgress(string title, string detail);

        void wrkProgressIncrement(int done, int total);

        void wrkShowInfo(string msg);

        void wrkShowWarning(string msg);

        void wrkShowError(string msg);

        /// <summary>
        /// A question with an OK button and, unless cancelText is null, a second button.
        /// </summary>
        void wrkShowConfirm(string question, string okText, string cancelText);

        /// <summary>
        /// Offers the newer program version the server has.
        /// </summary>
        void wrkShowConfirmUpdate(string msg, string downloadText, string laterText, string skipText, string newVersion);

        void wrkShowChooseFolderDialog(string title);

        /// <summary>
        /// Asks for minDigits to maxDigits digits; masked hides them (PIN). previousValue is shown
        /// again, errorText tells what was wrong with it. reserved is always null.
        /// </summary>
        void wrkPromptForDigits(string prompt, string previousValue, int minDigits, int maxDigits, object reserved, bool masked, string errorText);

        void wrkPromptForText(WuiTextPromptParams p);

        /// <summary>
        /// Asks for the proxy login; suggestion is the previous entry or null.
        /// </summary>
        void wrkPromptProxyAuth(string proxyHost, ProxySettings suggestion);

        void wrkKeyReady(string msg, bool keyDisabled);

        /// <summary>
        /// The footer line and the battery of the device; battery may be null.
        /// </summary>
        void wrkUpdateFooter(string text, UIBatteryInfo battery);

        void wrkNoDevice(string msg);

        void wrkWaitUSBCKeyForLockProgramming();

        void wrkCloseDialogs();

        /// <summary>
        /// The worker thread has ended.
        /// </summary>
        void wrkStopped();

        void wrkFocusApp();

        void wrkGeneric(string msg, Bitmap picture);

        void wrkReadyForRFID(string title, string displayId, string details, bool flag);

        void wrkShowFobDetails(string label, string description, string summary, double batteryVolts);

        /// <summary>
        /// Keeps the account the server named as the one to use from now on.
        /// </summary>
        void wrkUpdateServerAccount(string accountName);

        /// <summary>
        /// Keeps the ID of the station being upgraded ("" when none) for getSettingsFromUI.
        /// </summary>
        void wrkUpdateStationIDBeingUpdated(string stationID);

        /// <summary>
        /// Turns off a one-shot option: "captureKeySyslog" or "forceBluetoothRadioFirmwareUpdate".
        /// </summary>
        void clearSettingsFromUIFlag(string fieldName);
    }
}
