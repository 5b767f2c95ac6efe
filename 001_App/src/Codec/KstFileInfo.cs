namespace Codec
{
    /// <summary>
    /// A web station's key file (.KST) as read from its drive.
    /// </summary>
    public class KstFileInfo
    {
        public byte[] RawHeader;
    }
}
