namespace App.Credentials
{
    /// <summary>
    /// The header of a frame the lock programmer sends unasked: Status (16 lock in, 17 lock out),
    /// PayloadLength, Address and ErrorCode, laid out as in PacketFrame.
    /// </summary>
    public class EventFrame
    {
        public int Status;
        public int PayloadLength;
        public int Address;
        public int ErrorCode;

        public static EventFrame Parse(byte[] data, int offset)
        {
            EventFrame frame = new EventFrame();
            frame.Status = data[offset + 1];
            frame.PayloadLength = ByteConverter.ToUInt16(data, offset + 2);
            frame.Address = ByteConverter.ToUInt16(data, offset + 4);
            frame.ErrorCode = ByteConverter.ToUInt16(data, offset + 6);
            return frame;
        }
    }
}
