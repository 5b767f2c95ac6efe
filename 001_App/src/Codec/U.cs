using App.Credentials;

namespace Codec
{
    /// <summary>
    /// Decodes the web station 2 info reply, whose first 8 bytes are the station's id.
    /// </summary>
    public class U
    {
        public DeviceId rj;

        public bool A(byte[] payload)
        {
            if (payload == null || payload.Length < 8)
                return false;

            rj = new DeviceId(payload, 0);
            return rj.IsValid();
        }
    }
}
