namespace App.Credentials
{
    /// <summary>
    /// A ProtocolException whose message is always "device busy"; it carries nothing else.
    /// </summary>
    public class BusyException : ProtocolException
    {
        public BusyException() : base("device busy")
        {
        }
    }
}
