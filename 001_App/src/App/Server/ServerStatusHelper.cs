namespace App.Server
{
    using Nordevel;

    /// <summary>
    /// Converts numeric server status codes to ServerStatus values and turns selected statuses into
    /// localized user-facing messages.
    /// </summary>
    public class ServerStatusHelper
    {
        /// <summary>
        /// Codes from 0 to 53 are cast directly, without checking that the enum names that value.
        /// Anything outside the range, such as -1 or 54, becomes Unknown.
        /// </summary>
        public static ServerStatus FromCode(int code)
        {
            if (code < 0 || code >= 54)
            {
                return ServerStatus.Unknown;
            }
            return (ServerStatus)code;
        }

        /// <summary>
        /// Returns the localized text from I18N._T for the statuses listed here, and null for every
        /// other status, including Unknown, so callers need their own fallback message.
        /// </summary>
        public static string ToMessage(ServerStatus status)
        {
            switch (status)
            {
                case ServerStatus.CommunicatorAlreadyExists:
                    return I18N._T("communicator.already.exists.on.server");
                case ServerStatus.CommunicatorNotIssued:
                    return I18N._T("communicator.has.not.been.issued");
                case ServerStatus.KeyNotIssued:
                    return I18N._T("key.has.not.been.issued");
                case ServerStatus.UnexpectedServerError:
                    return I18N._T("unexpected.server.side.error");
                case ServerStatus.PinRequired:
                    return I18N._T("pin.required");
                case ServerStatus.ProgrammingJobNotFound:
                    return I18N._T("programming.job.not.found");
                case ServerStatus.KeyIssueDenied:
                    return I18N._T("key.issue.denied");
                case ServerStatus.KeyAlreadyExists:
                    return I18N._T("key.already.exists.on.server");
                case ServerStatus.UnknownIssueNumber:
                    return I18N._T("unknown.issue.number");
                case ServerStatus.KeyBelongsToAnotherDatabase:
                    return I18N._T("key.belongs.to.another.database");
                case ServerStatus.AccountDoesNotExist:
                    return I18N._T("account.does.not.exist.on.server");
                case ServerStatus.KeyTypeMismatch:
                    return I18N._T("key.type.mismatch");
                case ServerStatus.KeyRequiresNewFirmware:
                    return I18N._T("key.requires.new.firmware");
                case ServerStatus.NewLocksDenied:
                    return I18N._T("server.denied.addition.of.new.locks");
                case ServerStatus.LoginRequired:
                    return I18N._T("login.required");
                case ServerStatus.RemoteAccessDisallowed:
                    return I18N._T("remote.access.is.disallowed.by.server");
                case ServerStatus.HttpsRequired:
                    return I18N._T("server.requires.secure.https.connection");
                case ServerStatus.WebStationsNotAllowed:
                    return I18N._T("server.does.not.allow.web.stations");
                case ServerStatus.UsbStationsNotAllowed:
                    return I18N._T("server.does.not.allow.usb.stations");
                case ServerStatus.NewPinRequired:
                    return I18N._T("user.must.create.new.pin");
                case ServerStatus.ReturnKeyToVault:
                    return I18N._T("please.return.key.to.vault");
                case ServerStatus.MissionAlreadyActive:
                    return I18N._T("user.already.has.an.active.mission");
                case ServerStatus.TooManyLocks:
                    return I18N._T("too.many.locks");
                case ServerStatus.SystemKeyCannotAutoIssue:
                    return I18N._T("system.key.cannot.be.used.to.auto.issue.communicator");
                case ServerStatus.ServerStarting:
                    return I18N._T("server.has.not.finished.starting");
                // Statuses without a case fall through to null instead of a generic message.
                default:
                    return null;
            }
        }
    }
}
