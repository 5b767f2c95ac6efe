using System;

namespace NordeVel.KeyApi
{
    /// <summary>
    /// Header of an event upload relayed from the key; Checksum is the number of events in it.
    /// </summary>
    public class ConfigRecord
    {
        public int Checksum;

        public ConfigRecord(byte[] data)
        {
            throw new NotImplementedException("Key provisioning at a station: the key loop on the IR encoder, plan steps, PINs and the HTTP pass-through");
        }
    }
}
