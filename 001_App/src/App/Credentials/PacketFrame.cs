using System;

namespace App.Credentials
{
    /// <summary>
    /// A frame of the lock programmer's 8-byte-header protocol: [0] command, [1] Status, [2..3]
    /// payload length, [4..5] Address, [6..7] the CRC of bytes 0 to 5 in a request and the error
    /// word ErrorCode in a reply; then the Payload and its CRC when there is one.
    /// </summary>
    public class PacketFrame
    {
        public string DebugName;
        public ushort ErrorCode;
        public byte[] Payload = new byte[0];
        public int MaxAttempts = 3;
        public int Address;
        public int Status;
        private int command;

        public PacketFrame(string debugName, int command, int status)
        {
            DebugName = debugName;
            this.command = command;
            Status = status;
        }

        public byte[] ToBytes()
        {
            int length = Payload == null ? 0 : Payload.Length;
            byte[] frame = new byte[8 + (length > 0 ? length + 2 : 0)];
            frame[0] = (byte)command;
            frame[1] = (byte)Status;
            ByteConverter.WriteUInt16((ushort)length, frame, 2);
            ByteConverter.WriteUInt16((ushort)Address, frame, 4);
            ByteConverter.WriteUInt16(ByteConverter.Crc16(frame, 0, 6), frame, 6);
            if (length > 0)
            {
                Payload.CopyTo(frame, 8);
                ByteConverter.WriteUInt16(ByteConverter.Crc16(Payload, 0, length), frame, 8 + length);
            }
            return frame;
        }

        /// <summary>
        /// Reads a reply header into this frame and returns its payload length.
        /// </summary>
        public int ReadHeader(byte[] header)
        {
            command = header[0];
            Status = header[1];
            Address = ByteConverter.ToUInt16(header, 4);
            ErrorCode = ByteConverter.ToUInt16(header, 6);
            return ByteConverter.ToUInt16(header, 2);
        }

        /// <summary>
        /// The error a reply stands for (null when it answers the request) and whether sending
        /// again may help. Error words: 0 success, 7 busy, 8 lock gone, 15 no answer from the lock.
        /// Mode 0 is a command for the device itself; mode 1 one it passes on to the lock, whose
        /// failures (lock gone or any other error word) are the lock's: CommunicationException.
        /// </summary>
        public static (Exception error, bool canRetry) CheckResponse(PacketFrame request, PacketFrame response, int mode)
        {
            if (mode != 0 && response.command == request.command && response.ErrorCode != 0 && response.ErrorCode != 7 && response.ErrorCode != 15)
            {
                Nordevel.SupportLog.log(request.DebugName + " failed with error " + response.ErrorCode, true, false);
                return (new NordeVel.KeyApi.CommunicationException(), false);
            }
            if (response.command != request.command)
            {
                return (new MalformedResponseException(), true);
            }
            switch (response.ErrorCode)
            {
                case 0:
                    return (null, false);
                case 7:
                    return (new BusyException(), true);
                case 8:
                    return (new RejectedException(), false);
                case 15:
                    return (new NoResponseException(), true);
                default:
                    return (new ProtocolException(request.DebugName + " failed with error " + response.ErrorCode), false);
            }
        }
    }
}
