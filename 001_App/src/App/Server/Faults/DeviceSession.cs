/*
 * Runs a request/response protocol with a device over a DeviceLink of 64-byte reports, and builds
 * firmware upload, soft reset, syslog reading, info polling and raw command sending on top of it.
 * Each operation builds a command and passes it to Exchange. Exchange encodes it and sends it in
 * 64-byte packets, checking a one-byte reply code after each packet and restarting the whole send
 * on retry codes. It then hands the last report to ReadResponse, which reassembles a
 * length-prefixed payload across further reports and checks its CRC-16. The cancel callback is
 * invoked with 0 before each outgoing packet and for each stale report drained.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;

using App.Credentials;
using Codec;
using NordeVel.KeyApi;

namespace App.Server.Faults
{
    //----------------------------------------------

    class DeviceSession : IFrameSource, IFrameTransport, IDeviceIdProvider
    {
        /// <summary>
        /// Product id that FirmwareUpdater.waitForDevice passes to DeviceLink.Query to find the
        /// device again after the session has been closed.
        /// </summary>
        public const int ProductId = 0x157;

        private DeviceLink com;
        /// <summary>
        /// FirmwareUpdater supplies the worker context's CheckCancel here; it is called with 0
        /// before every outgoing packet and after every drained stale report.
        /// </summary>
        private CancelCallback token_handler;

        public DeviceSession(DeviceLink com, CancelCallback token_handler)
        {
            this.com = com;
            this.token_handler = token_handler;
        }

        public void Disconnect()
        {
            com.Close();
        }

        public void Poll()
        {
            // info log

            Codec.WebStationCommand cmd = new Codec.WebStationCommand("getInfoCmd", Codec.WebStationService.GetInfo);
            // The reply payload is discarded, so the caller learns only whether the exchange
            // succeeded or threw.
            Exchange(cmd);
        }

        //-----------------------------

        void flush()
        {
            // Waits up to 50 ms per read and stops at the first timeout; replies left queued here
            // would otherwise be read as the answer to the next packet.
            while(com.ReadReport(50) != null)
            {
                token_handler(0);
            }
        }

        /// <summary>
        /// Sends the encoded command in chunks of up to 64 bytes and reads one report after each
        /// chunk. For example, a 150-byte command goes out as 64, 64 and 22 bytes, and a 'done'
        /// reply is accepted only after the 22-byte chunk. The report that answers the final chunk
        /// also starts the response, and it goes to ReadResponse.
        /// </summary>
        CommandResponse Exchange(Codec.WebStationCommand sSend)
        {
            bool bLastPacket;
            int iTimeout;
            byte[] CmdBuff;
            byte[] PacketBuff;
            byte[] ResponseBuf;
            int iCursor;
            int iResponseRetries;

            CmdBuff = sSend.Encode();

            PacketBuff = new byte[64];

            ResponseBuf = null;
            
            // flush rx buff
            if (sSend.FlushInput)
                flush();

            // Stays at 250 ms for every chunk but the last, which switches to the command's own
            // ReplyTimeout because only then does the device answer the whole command.
            iTimeout = 250;
            iCursor = 0;
            // Counts attempts, starting at 1, so sSend.MaxAttempts is the total number of tries
            // allowed.
            iResponseRetries = 1;

            // send data
            while (iCursor < CmdBuff.Length)
            {
                token_handler(0);

                bLastPacket = false;
                int packet_length = CmdBuff.Length - iCursor;
                if (packet_length > 64)
                    packet_length = 64;
                else
                {
                    bLastPacket = true;
                    iTimeout = sSend.ReplyTimeout;
                }

                Array.Copy(CmdBuff, iCursor, PacketBuff, 0, packet_length);
                com.Write(PacketBuff);

                ResponseBuf = com.ReadReport(iTimeout);
                if (ResponseBuf == null)
                    throw new ProtocolException(sSend.Name + ": timeout waiting for response");

                // The cursor advances before the reply code is checked; the retry branch resets it
                // to 0 so the next pass resends the command from its first byte.
                iCursor += packet_length;

                // Byte 0 of every report is the reply code: Ack lets sending continue, Done is
                // accepted only on the final chunk, Retry and Resend restart the send, and any
                // other value throws.
                WebStationReply resp = (WebStationReply)ResponseBuf[0];
                switch (resp)
                {
                    case WebStationReply.Done:
                        // 'done' is OK, if this was the last packet
                        if (!bLastPacket)
                            throw new ProtocolException(sSend.Name + ": unexpected 'done' response before finished sending");

                        break;

                    case WebStationReply.Retry:
                    case WebStationReply.Resend:
                        // Example: with MaxAttempts 3, the first two retry codes each restart the
                        // send after a 500 ms pause and a flush, and a third one throws.
                        if (iResponseRetries < sSend.MaxAttempts)
                        {
                            iResponseRetries++;
                            Nordevel.SupportLog.log(sSend.Name + ": retry due to response code " + resp.ToString(), enclosing_event: true);

                            Thread.Sleep(500);

                            // Drops replies still queued from the abandoned attempt so they are
                            // not taken as answers to the resent packets.
                            flush();
                            iCursor = 0;
                        }
                        else
                            throw new ProtocolException(sSend.Name + ": wrong response code " + ResponseBuf[0]);
                        break;
                    
                    default:
                        throw new ProtocolException(sSend.Name + ": wrong response code " + ResponseBuf[0]);
                    
                    case WebStationReply.Ack:
                        break;
                }
            }

            // ResponseBuf holds the report that answered the final chunk, whose header describes
            // the response payload.
            return ReadResponse(sSend, ResponseBuf);
        }

        /// <summary>
        /// Byte 0 is the reply code, bytes 1-2 the payload length, bytes 3-4 its CRC-16, and the
        /// payload starts at byte 5. A zero length yields an empty payload without a CRC check. Any
        /// other length is copied, continued from further reports if needed, and must match the
        /// CRC.
        /// </summary>
        CommandResponse ReadResponse(Codec.WebStationCommand sSend, byte[] ResponseBuf)
        {
            CommandResponse sRet;
            int iLength;
            ushort iChecksum;

            sRet = new CommandResponse();

            iLength = ByteConverter.ToUInt16(ResponseBuf, 1);
            iChecksum = ByteConverter.ToUInt16(ResponseBuf, 3);

            // fill return buff
            sRet.Payload = new byte[iLength];

            // The payload does not fit after the 5-byte header. Example: a 64-byte report
            // announcing 100 bytes supplies 59 here, and the next report supplies the remaining 41
            // from its start, since follow-up reports carry no header.
            if (iLength > ResponseBuf.Length - 5)
            {
                //---------------
                // response got within 125 ms occupied first 64 bytes totally (best case)
                // sometimes it is possible to get response (0x3 'data') not yet completed
                // need more time to receive the rest

                int iCur = ResponseBuf.Length - 5;
                Array.Copy(ResponseBuf, 5, sRet.Payload, 0, iCur);

                while (iCur < iLength)
                {
                    // Each follow-up report is pure payload, and only the bytes still missing are
                    // taken from it, so padding at the end of the last report is ignored.
                    byte[] buff1 = com.ReadReport(125);
                    if (buff1 == null)
                        throw new ProtocolException(sSend.Name + ": timeout while reading payload (" + iCur + "/" + iLength + ")");

                    int iCopyLength = iLength - iCur;
                    if (iCopyLength > buff1.Length)
                        iCopyLength = buff1.Length;

                    Array.Copy(buff1, 0, sRet.Payload, iCur, iCopyLength);

                    iCur += iCopyLength;
                }
                //---------------

                if (ByteConverter.Crc16(sRet.Payload, 0, -1) != iChecksum)
                    throw new ProtocolException(sSend.Name + ": corrupt response");
            }
            else if (iLength == 0)
            {
                sRet.Payload = new byte[0];
            }
            else
            {
                Array.Copy(ResponseBuf, 5, sRet.Payload, 0, iLength);

                if (ByteConverter.Crc16(sRet.Payload, 0, -1) != iChecksum)
                    throw new ProtocolException(sSend.Name + ": corrupt response");
            }

            return sRet;
        }

        /// <summary>
        /// On a decode failure the raw payload is logged as hex before the exception is thrown, so
        /// the bytes survive for diagnosis.
        /// </summary>
        Codec.WebStationInfo ReadInfo()
        {
            Codec.WebStationCommand cmd = new Codec.WebStationCommand("getInfoCmd", Codec.WebStationService.GetInfo);
            CommandResponse res = Exchange(cmd);

            Codec.WebStationInfo dc = new Codec.WebStationInfo();
            if (false == dc.Decode(res.Payload))
            {
                Nordevel.SupportLog.log("malformed info bytes: " + ByteConverter.ToHex(res.Payload, false, -1, -1), enclosing_event: true);
                throw new ProtocolException(cmd.Name + ": malformed info bytes or corrupt serial");
            }

            return dc;
        }

        //-----------------------------

        public DeviceId GetVersion()
        {
            // Every call performs a fresh info exchange with the device rather than reusing an
            // earlier result.
            return ReadInfo().Id;
        }

        public string GetName()
        {
            return Nordevel.I18N._T("websta2.productName");
        }

        //------------------------------

        public DeviceId GetKeyId(bool force = false)
        {
            return null;
        }

        public DeviceId WaitForKey(int timeout)
        {
            Thread.Sleep(timeout);
            return null;
        }

        public bool WaitForKeyRemoval(int timeout)
        {
            Thread.Sleep(timeout);
            return false;
        }

        public void Configure(LockFlags flags, int timeout = -1, LockFlags mask = LockFlags.None, int interval= 250)
        {
        }

        //--

        public void SetEnabled(bool enabled)
        {
        }

        public bool IsKeyWired()
        {
            return false;
        }

        public bool ReconnectsAfterFirmware()
        {
            return false;
        }


        //-----------------------------

        public KeyClient CreateKeyClient(DeviceId id)
        {
            // not supported
            throw new NotSupportedException();
        }

        public KeyDeviceRegisters CreateKeyRegisters(DeviceId id)
        {
            throw new NotSupportedException();
        }

        public byte[] ReadEndpoint(ConfigOption area, int offset, int length)
        {
            throw new NotSupportedException();
        }

        public void WriteEndpoint(ConfigOption area, int offset, byte[] data, ProgressCallback progress = null)
        {
            throw new NotSupportedException();
        }

        //--

        public void SendFirmware(byte[] PrgBuf, Nordevel.WorkerUpdateUI wui)
        {
            // Uploads the image as sendFirmware commands of up to 4096 bytes, each split again by
            // Exchange into 64-byte packets, then sends a verify command with the CRC-16 of the
            // whole image.
            byte[] PacketBuff = new byte[4096];

            int iPacketSize;
            int iTransferred = 0;

            // calc 16-bit checksum
            ushort iCs = ByteConverter.Crc16(PrgBuf, 0, -1);

            Codec.WebStationCommand sPacket = new Codec.WebStationCommand("sendFirmware", Codec.WebStationService.SendFirmware);

            // The total reserves 4096 units beyond the image for the verify step. Example: a
            // 10000-byte image goes out as 4096, 4096 and 1808 bytes against a total of 14096,
            // which is reached only after verification.
            int iTotal = PrgBuf.Length + 4096;
            wui.wrkProgressIncrement(0, iTotal);

            while (iTransferred < PrgBuf.Length)
            {
                iPacketSize = PrgBuf.Length - iTransferred;
                if (iPacketSize > 4096)
                    iPacketSize = 4096;

                // The final chunk gets an exact-size buffer, so the command data stops at the end
                // of the image.
                if (PacketBuff.Length != iPacketSize)
                    PacketBuff = new byte[iPacketSize];

                Array.Copy(PrgBuf, iTransferred, PacketBuff, 0, PacketBuff.Length);

                sPacket.Data = PacketBuff;

                Exchange(sPacket);

                sPacket.FlushInput = false; // flush on first packet only

                iTransferred += iPacketSize;

                // Each chunk carries the next sequence number, and progress is reported only when
                // the incremented number is even, that is, on every second chunk.
                sPacket.Sequence++;

                if (sPacket.Sequence % 2 == 0)
                    wui.wrkProgressIncrement(iTransferred, iTotal);
            }

            // verify: check sum
            sPacket = new Codec.WebStationCommand("verifyFirmware", Codec.WebStationService.VerifyFirmware);
            
            // Two bytes holding the CRC-16 computed over the whole image before any chunk was
            // sent.
            sPacket.Data = new byte[2];
            ByteConverter.WriteUInt16(iCs, sPacket.Data, 0);

            sPacket.ReplyTimeout = 3000; // 3 sec

            Exchange(sPacket);

            wui.wrkProgressIncrement(iTotal, iTotal);
        }

        public void SoftReset()
        {
            Codec.WebStationCommand cmd = new Codec.WebStationCommand("softReset", Codec.WebStationService.SoftReset);
            Exchange(cmd);
        }

        public void SendCommand(string action, ushort service_id, ushort iSequenceNo, byte[] data)
        {
            // The raw service id is cast straight to the service enum, and the response payload is
            // discarded; failures surface only as exceptions from Exchange.
            Codec.WebStationCommand cmd = new Codec.WebStationCommand(action, (Codec.WebStationService)service_id);
            cmd.Sequence = iSequenceNo;
            cmd.Data = data;

            Exchange(cmd);
        }

        //------------------

        public string ReadSyslog()
        {
            // Reads the log in pieces: sequence 0 for the first request and sequence 1 for every
            // later one, until a response with an empty payload arrives. The pieces are
            // concatenated and decoded as UTF-8.
            Codec.WebStationCommand cmd = new Codec.WebStationCommand("readSyslog", Codec.WebStationService.ReadSyslog);

            cmd.Sequence = 0;
            CommandResponse res = Exchange(cmd);

            cmd.Sequence = 1;
            MemoryStream data = new MemoryStream(32768);
            // An empty first response ends the loop at once and yields an empty string.
            while (res.Payload.Length > 0)
            {
                data.Write(res.Payload, 0, res.Payload.Length);
                res = Exchange(cmd);
            }

            return Encoding.UTF8.GetString(ByteConverter.ToBytes(data));
        }
    }
}
