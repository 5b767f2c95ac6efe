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
        public string tw;
        public ushort tx;
        public byte[] ty = new byte[0];
        public int tz = 3;
        public int C;
        public int b;
        private int command;

        public PacketFrame(string debugName, int command, int status)
        {
            tw = debugName;
            this.command = command;
            b = status;
        }

        public byte[] a()
        {
            int length = ty == null ? 0 : ty.Length;
            byte[] frame = new byte[8 + (length > 0 ? length + 2 : 0)];
            frame[0] = (byte)command;
            frame[1] = (byte)b;
            ByteConverter.A((ushort)length, frame, 2);
            ByteConverter.A((ushort)C, frame, 4);
            ByteConverter.A(ByteConverter.a(frame, 0, 6), frame, 6);
            if (length > 0)
            {
                ty.CopyTo(frame, 8);
                ByteConverter.A(ByteConverter.a(ty, 0, length), frame, 8 + length);
            }
            return frame;
        }

        /// <summary>
        /// Reads a reply header into this frame and returns its payload length.
        /// </summary>
        public int A(byte[] header)
        {
            command = header[0];
            b = header[1];
            C = ByteConverter.C(header, 4);
            tx = ByteConverter.C(header, 6);
            return ByteConverter.C(header, 2);
        }

        /// <summary>
        /// The error a reply stands for (null when it answers the request) and whether sending
        /// again may help. Error words: 0 success, 7 busy, 8 lock gone, 15 no answer from the lock.
        /// Mode 0 is a command for the device itself; mode 1 one it passes on to the lock, whose
        /// failures (lock gone or any other error word) are the lock's: CommunicationException.
        /// </summary>
        public static (Exception error, bool canRetry) A(PacketFrame request, PacketFrame response, int mode)
        {
            if (mode != 0 && response.command == request.command && response.tx != 0 && response.tx != 7 && response.tx != 15)
            {
                Nordevel.SupportLog.log(request.tw + " failed with error " + response.tx, true, false);
                return (new NordeVel.KeyApi.CommunicationException(), false);
            }
            if (response.command != request.command)
            {
                return (new MalformedResponseException(), true);
            }
            switch (response.tx)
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
                    return (new ProtocolException(request.tw + " failed with error " + response.tx), false);
            }
        }
    }
}
