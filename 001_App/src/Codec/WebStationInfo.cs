using App.Credentials;

namespace Codec
{
    /// <summary>
    /// Decodes the web station 2 info reply, whose first 8 bytes are the station's id.
    /// </summary>
    public class WebStationInfo
    {
        public DeviceId Id;

        public bool Decode(byte[] payload)
        {
            if (payload == null || payload.Length < 8)
                return false;

            Id = new DeviceId(payload, 0);
            return Id.IsValid();
        }
    }
}
