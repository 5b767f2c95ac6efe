using App.Credentials;

namespace Codec
{
    /// <summary>
    /// One web station 2 command. Encode() gives the bytes sent: service id, sequence, data length,
    /// CRC of the data (0 when empty), each 16 bits, then the data.
    /// </summary>
    public class WebStationCommand
    {
        public string Name;
        public WebStationService Service;
        public ushort Sequence;
        public byte[] Data;
        // reply timeout for the last packet, ms
        public int ReplyTimeout = 1000;
        // flush input before sending
        public bool FlushInput = true;
        // attempts allowed, counting the first
        public int MaxAttempts = 3;

        public WebStationCommand(string name, WebStationService command)
        {
            Name = name;
            Service = command;
        }

        public byte[] Encode()
        {
            byte[] data = Data ?? new byte[0];
            byte[] buf = new byte[8 + data.Length];
            ByteConverter.WriteUInt16((ushort)Service, buf, 0);
            ByteConverter.WriteUInt16(Sequence, buf, 2);
            ByteConverter.WriteUInt16((ushort)data.Length, buf, 4);
            if (data.Length > 0)
                ByteConverter.WriteUInt16(ByteConverter.Crc16(data, 0, -1), buf, 6);
            data.CopyTo(buf, 8);
            return buf;
        }
    }
}
