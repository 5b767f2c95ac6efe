using System;
using System.Text;
using App.Credentials;

namespace NordeVel.KeyApi
{
    /// <summary>
    /// Header of an event upload relayed from the key, with the number of events in it.
    /// The upload is "KEVT", the event count (u16) and the record size (u16), then the records.
    /// </summary>
    public class ConfigRecord
    {
        public int EventCount;

        public ConfigRecord(byte[] data)
        {
            if (data.Length < 8 || Encoding.ASCII.GetString(data, 0, 4) != "KEVT"
             || data.Length != 8 + ByteConverter.ToUInt16(data, 4) * ByteConverter.ToUInt16(data, 6))
            {
                throw new FormatException("not an event upload");
            }
            EventCount = ByteConverter.ToUInt16(data, 4);
        }
    }
}
