/*
 * Protocol error raised for failed IR commands; IsSyncFail matches the exact message text.
 */
using App.Credentials;

namespace App.Server.Faults
{
    public class EnrollerException : ProtocolException
    {
        public EnrollerException(string message) : base(message) {
        }
        public bool IsSyncFail() {
            return Message == "IR SyncFail";
        }
    }
}
