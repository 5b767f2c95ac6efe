using System.Text;

namespace Codec
{
    /// <summary>
    /// A station's key file (.KST) as read from its drive: bytes 0..23 are its header, and bytes
    /// 8..23 of it the station id as 16 hex digits.
    /// </summary>
    public class KstFileInfo
    {
        public const int HeaderLength = 24;

        public byte[] RawHeader;

        public string StationId
        {
            get { return Encoding.ASCII.GetString(RawHeader, 8, 16); }
        }
    }
}
