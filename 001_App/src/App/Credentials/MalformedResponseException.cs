namespace App.Credentials
{
    /// <summary>
    /// A ProtocolException whose message is always "malformed response"; it carries nothing else.
    /// </summary>
    public class MalformedResponseException : ProtocolException
    {
        public MalformedResponseException() : base("malformed response")
        {
        }
    }
}
