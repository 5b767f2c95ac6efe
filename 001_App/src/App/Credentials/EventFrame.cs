namespace App.Credentials
{
    /// <summary>
    /// The header of a frame the lock programmer sends unasked: Status (16 lock in, 17 lock out),
    /// PayloadLength, Address and ErrorCode, laid out as in PacketFrame.
    /// </summary>
    public class EventFrame
    {
        public int zt;
        public int zu;
        public int zv;
        public int B;

        public static EventFrame A(byte[] data, int offset)
        {
            EventFrame frame = new EventFrame();
            frame.zt = data[offset + 1];
            frame.zu = ByteConverter.C(data, offset + 2);
            frame.zv = ByteConverter.C(data, offset + 4);
            frame.B = ByteConverter.C(data, offset + 6);
            return frame;
        }
    }
}
