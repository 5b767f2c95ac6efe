namespace App.Credentials
{
    /// <summary>
    /// The device refused the command, or the key it talked to is gone.
    /// </summary>
    public class AccessDeniedException : ProtocolException
    {
        public AccessDeniedException() : base("access denied")
        {
        }
    }
}
