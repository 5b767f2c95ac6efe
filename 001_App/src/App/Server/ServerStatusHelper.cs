namespace App.Server
{
    using System;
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
                    return I18N._T("communicator.already.exists.on.server", Array.Empty<object>());
                case Symbol.LowerA:
                    return I18N._T("communicator.has.not.been.issued", Array.Empty<object>());
                case Symbol.UpperB:
                    return I18N._T("key.has.not.been.issued", Array.Empty<object>());
                case Symbol.UpperC:
                    return I18N._T("unexpected.server.side.error", Array.Empty<object>());
                case Symbol.UpperD:
                    return I18N._T("pin.required", Array.Empty<object>());
                case Symbol.UpperE:
                    return I18N._T("programming.job.not.found", Array.Empty<object>());
                case Symbol.UpperF:
                    return I18N._T("key.issue.denied", Array.Empty<object>());
                case Symbol.LowerF:
                    return I18N._T("key.already.exists.on.server", Array.Empty<object>());
                case Symbol.UpperG:
                    return I18N._T("unknown.issue.number", Array.Empty<object>());
                case Symbol.LowerG:
                    return I18N._T("key.belongs.to.another.database", Array.Empty<object>());
                case Symbol.UpperH:
                    return I18N._T("account.does.not.exist.on.server", Array.Empty<object>());
                case Symbol.LowerK:
                    return I18N._T("key.type.mismatch", Array.Empty<object>());
                case Symbol.UpperL:
                    return I18N._T("key.requires.new.firmware", Array.Empty<object>());
                case Symbol.LowerL:
                    return I18N._T("server.denied.addition.of.new.locks", Array.Empty<object>());
                case Symbol.UpperM:
                    return I18N._T("login.required", Array.Empty<object>());
                case Symbol.UpperN:
                    return I18N._T("remote.access.is.disallowed.by.server", Array.Empty<object>());
                case Symbol.LowerN:
                    return I18N._T("server.requires.secure.https.connection", Array.Empty<object>());
                case Symbol.LowerO:
                    return I18N._T("server.does.not.allow.web.stations", Array.Empty<object>());
                case Symbol.UpperP:
                    return I18N._T("server.does.not.allow.usb.stations", Array.Empty<object>());
                case Symbol.LowerP:
                    return I18N._T("user.must.create.new.pin", Array.Empty<object>());
                case Symbol.LowerS:
                    return I18N._T("please.return.key.to.vault", Array.Empty<object>());
                case Symbol.UpperU:
                    return I18N._T("user.already.has.an.active.mission", Array.Empty<object>());
                case Symbol.LowerU:
                    return I18N._T("too.many.locks", Array.Empty<object>());
                case Symbol.UpperV:
                    return I18N._T("system.key.cannot.be.used.to.auto.issue.communicator", Array.Empty<object>());
                case Symbol.LowerV:
                    return I18N._T("server.has.not.finished.starting", Array.Empty<object>());
                default:
                    return null;
            }
        }
    }
}
