using System;

namespace App.Credentials
{
    /// <summary>
    /// A key error reported by code, such as "KEY_TIMEOUT". Not a ProtocolException: callers
    /// catch the two apart.
    /// </summary>
    public class CodedException : Exception
    {
        public const string KeyTimeout = "KEY_TIMEOUT";

        private readonly string code;

        public CodedException(string code, string detail) : base(string.IsNullOrEmpty(detail) ? code : code + " (" + detail + ")")
        {
            this.code = code;
        }

        /// <summary>
        /// True when the key did not answer, so reconnecting to it may help.
        /// </summary>
        public bool IsTimeout()
        {
            return code == KeyTimeout;
        }
    }
}
