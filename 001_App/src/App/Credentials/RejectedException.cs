namespace App.Credentials
{
    /// <summary>
    /// The lock in front of the device is gone.
    /// </summary>
    public class RejectedException : ProtocolException
    {
        public RejectedException() : base("rejected")
        {
        }
    }
}
