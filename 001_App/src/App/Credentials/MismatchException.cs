namespace App.Credentials
{
    /// <summary>
    /// A reply that does not answer the request; detail describes the exchange.
    /// </summary>
    public class MismatchException : ProtocolException
    {
        public MismatchException(string message, string detail) : base(message + " (" + detail + ")")
        {
        }
    }
}
