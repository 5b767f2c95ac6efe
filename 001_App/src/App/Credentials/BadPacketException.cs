namespace App.Credentials
{
    /// <summary>
    /// The key does not know the packet type it was sent.
    /// </summary>
    public class BadPacketException : ProtocolException
    {
        public BadPacketException() : base("bad packet")
        {
        }
    }
}
