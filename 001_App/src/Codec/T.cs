using App.Credentials;

namespace Codec
{
    /// <summary>
    /// One web station 2 command. Encode() gives the bytes sent: service id, sequence, data length,
    /// CRC of the data (0 when empty), each 16 bits, then the data.
    /// </summary>
    public class T
    {
        public string rd;
        public S re;
        public ushort rf;
        public byte[] rg;
        // reply timeout for the last packet, ms
        public int rh = 1000;
        // flush input before sending
        public bool ri = true;
        // attempts allowed, counting the first
        public int a = 3;

        public T(string name, S command)
        {
            rd = name;
            re = command;
        }

        public byte[] A()
        {
            byte[] data = rg ?? new byte[0];
            byte[] buf = new byte[8 + data.Length];
            ByteConverter.WriteUInt16((ushort)re, buf, 0);
            ByteConverter.WriteUInt16(rf, buf, 2);
            ByteConverter.WriteUInt16((ushort)data.Length, buf, 4);
            if (data.Length > 0)
                ByteConverter.WriteUInt16(ByteConverter.Crc16(data, 0, -1), buf, 6);
            data.CopyTo(buf, 8);
            return buf;
        }
    }
}
