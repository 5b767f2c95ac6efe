using System;
using App.Credentials;
using Codec;

namespace NordeVel.KeyApi
{
    /// <summary>
    /// The RFID card reader (PID 355) on its USB link. Each command is one report, [0] command and
    /// its data; the reader answers with one report, [0] the command, [1] status (0: done) and the
    /// reply data: 1 getInfo (its 8-byte id), 2 setSerial (4 bytes), 3 readBlock (the next block
    /// of the card reads it holds, [2] its length; 0 when it holds none).
    /// </summary>
    internal class RfidReader
    {
        private const byte GetInfo = 1;
        private const byte SetSerial = 2;
        private const byte ReadCards = 3;
        private const int ReplyTimeoutMs = 1000;

        private DeviceLink link;
        private CancelCallback waiter;

        public RfidReader(DeviceLink link, CancelCallback waiter)
        {
            this.link = link;
            this.waiter = waiter;
        }

        public DeviceId GetVersion()
        {
            waiter(0);
            return new DeviceId(Exchange(GetInfo, new byte[0]), 2);
        }

        /// <summary>
        /// Gives the reader its 4-byte serial.
        /// </summary>
        public void Transmit(byte[] serial)
        {
            waiter(0);
            Exchange(SetSerial, serial);
        }

        /// <summary>
        /// Takes count blocks of card reads from the reader, so that it keeps being served; what
        /// they hold is not used here. No cancel check: this runs inside waits on the event queue
        /// (EventWaiter), where taking an event would lose it.
        /// </summary>
        public void ReadBlock(int count)
        {
            for (int i = 0; i < count; i++)
            {
                Exchange(ReadCards, new byte[0]);
            }
        }

        private byte[] Exchange(byte command, byte[] data)
        {
            // Drops replies left over from an earlier exchange.
            while (link.ReadReport(0) != null)
            {
            }
            link.Write(ByteConverter.Concat(new byte[] { command }, data), 0);
            byte[] reply = link.ReadReport(ReplyTimeoutMs);
            if (reply == null)
            {
                throw new NoResponseException();
            }
            if (reply[0] != command || reply[1] != 0)
            {
                throw new ProtocolException("RFID reader command " + command + " failed: " + reply[0] + "/" + reply[1]);
            }
            return reply;
        }
    }
}
