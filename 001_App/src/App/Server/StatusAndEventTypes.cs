using NordeVel.KeyApi;

namespace App.Server
{
    enum Marker
    {
        /// <summary>
        /// Inactive is zero and therefore the default value.
        /// </summary>
        Inactive, Active
    }

    /// <summary>
    /// Called with no arguments; returns the next event from another source, or null.
    /// </summary>
    delegate IrEvent ReaderCallback();

    enum IrEventKind
    {
        Minimal, MinimalAlt, CardScanned, SmallAlt, IrCommandFailed, IrCommandDone,
        /// <summary>
        /// Values jump to 100 and 1000, so neighbouring names are not always neighbouring
        /// numbers; avoid arithmetic across groups.
        /// </summary>
        FrontScanButton=100, IrDevice, RearScanButton, HugeAlt,
        Maximum=1000, CardSession, Error
    }

    public enum ServerStatus {
        CommunicatorAlreadyExists, CommunicatorNotIssued, KeyNotIssued, LowerB, UnexpectedServerError, LowerC, PinRequired, LowerD, ProgrammingJobNotFound, LowerE, KeyIssueDenied, KeyAlreadyExists,
        UnknownIssueNumber, KeyBelongsToAnotherDatabase, AccountDoesNotExist, LowerH, UpperI, TransitionDenied, UpperJ, LowerJ, UpperK, KeyTypeMismatch, KeyRequiresNewFirmware, NewLocksDenied,
        LoginRequired, LowerM, RemoteAccessDisallowed, HttpsRequired, UpperO, WebStationsNotAllowed, UsbStationsNotAllowed, NewPinRequired, UpperQ, LowerQ, UpperR, LowerR,
        UpperS, ReturnKeyToVault, UpperT, LowerT, MissionAlreadyActive, TooManyLocks, SystemKeyCannotAutoIssue, ServerStarting, UpperW, LowerW, CellNodeAuthenticationFailed, LowerX,
        UpperY, LowerY, UpperZ, LowerZ,
        DoubleUpperA, DoubleLowerA, Unknown
    }
}
