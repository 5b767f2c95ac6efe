namespace App.Server
{
    using Nordevel;

    public class ServerStatusHelper
    {
        public static Symbol FromCode(int code)
        {
            if (code < 0 || code >= 54)
            {
                return Symbol.DoubleUpperB;
            }
            return (Symbol)code;
        }

        public static string ToMessage(Symbol status)
        {
            switch (status)
            {
                case Symbol.UpperA:
                    return I18N._T("communicator.already.exists.on.server");
                case Symbol.LowerA:
                    return I18N._T("communicator.has.not.been.issued");
                case Symbol.UpperB:
                    return I18N._T("key.has.not.been.issued");
                case Symbol.UpperC:
                    return I18N._T("unexpected.server.side.error");
                case Symbol.UpperD:
                    return I18N._T("pin.required");
                case Symbol.UpperE:
                    return I18N._T("programming.job.not.found");
                case Symbol.UpperF:
                    return I18N._T("key.issue.denied");
                case Symbol.LowerF:
                    return I18N._T("key.already.exists.on.server");
                case Symbol.UpperG:
                    return I18N._T("unknown.issue.number");
                case Symbol.LowerG:
                    return I18N._T("key.belongs.to.another.database");
                case Symbol.UpperH:
                    return I18N._T("account.does.not.exist.on.server");
                case Symbol.LowerK:
                    return I18N._T("key.type.mismatch");
                case Symbol.UpperL:
                    return I18N._T("key.requires.new.firmware");
                case Symbol.LowerL:
                    return I18N._T("server.denied.addition.of.new.locks");
                case Symbol.UpperM:
                    return I18N._T("login.required");
                case Symbol.UpperN:
                    return I18N._T("remote.access.is.disallowed.by.server");
                case Symbol.LowerN:
                    return I18N._T("server.requires.secure.https.connection");
                case Symbol.LowerO:
                    return I18N._T("server.does.not.allow.web.stations");
                case Symbol.UpperP:
                    return I18N._T("server.does.not.allow.usb.stations");
                case Symbol.LowerP:
                    return I18N._T("user.must.create.new.pin");
                case Symbol.LowerS:
                    return I18N._T("please.return.key.to.vault");
                case Symbol.UpperU:
                    return I18N._T("user.already.has.an.active.mission");
                case Symbol.LowerU:
                    return I18N._T("too.many.locks");
                case Symbol.UpperV:
                    return I18N._T("system.key.cannot.be.used.to.auto.issue.communicator");
                case Symbol.LowerV:
                    return I18N._T("server.has.not.finished.starting");
                default:
                    return null;
            }
        }
    }
}
