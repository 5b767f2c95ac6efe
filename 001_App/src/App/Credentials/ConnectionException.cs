namespace App.Credentials
{
    /// <summary>
    /// A ProtocolException whose message is always "connection refused"; it carries nothing else.
    /// </summary>
    public class ConnectionException : ProtocolException
    {
        public ConnectionException() : base("connection refused")
        {
        }
    }
}
