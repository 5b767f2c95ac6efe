using System;

namespace App.Credentials
{
    /// <summary>
    /// A device answered wrongly or not at all.
    /// </summary>
    public class ProtocolException : Exception
    {
        public ProtocolException(string message) : base(message)
        {
        }
    }
}
