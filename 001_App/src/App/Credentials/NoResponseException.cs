namespace App.Credentials
{
    /// <summary>
    /// A ProtocolException whose message is always "no response"; it carries nothing else.
    /// </summary>
    public class NoResponseException : ProtocolException
    {
        public NoResponseException() : base("no response")
        {
        }
    }
}
