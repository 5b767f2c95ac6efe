/*
 * Runs request/response exchanges over a DeviceLink with retries, time limits and handling of
 * unsolicited event packets. SendCommand drains pending input and writes the request, then reads a
 * reply through ReadPacket. Event packets are acknowledged with BuildAck and passed to Notify;
 * real replies are checked with Validator, StatusDecoder and ShouldRetry. ReadPacket sets the
 * shared mOutOfSync flag on a bad header, length or checksum, and callers read it right after a
 * read to tell garbage from silence. The delegates are called without null checks, so the ones a
 * call reaches must be set first.
 */
using System;
using System.Diagnostics;
using App.Credentials;
using Codec;

namespace NordeVel.KeyApi
{
    public class ProtocolSession : IDeviceCallbacks
    {
        public DeviceLink Port;
        /// <summary>
        /// Per-attempt read limit passed to ReadPacket; TotalTimeout of zero or less makes the
        /// overall budget three times this value.
        /// </summary>
        public int ResponseTimeout;
        public int MaxAttempts;
        public int TotalTimeout;
        /// <summary>
        /// Value handed to Step before every retry; the first attempt passes 0 instead.
        /// </summary>
        public int ResendCommand;
        public CancelCallback Step;
        public ResponseValidator Validator;
        public MessageFormatter StatusDecoder;
        public RetryPredicate ShouldRetry;
        public MessagePredicate IsEvent;
        public Transform BuildAck;
        public EventNotifier Notify;
        public bool UseCodedErrors;
        public bool UseLongFrame;
        /// <summary>
        /// Reset at the start of every ReadPacket, so it only describes the most recent read.
        /// </summary>
        private bool mOutOfSync;
        private Stopwatch mTimer;

        public ProtocolSession(DeviceLink pPort)
        {
            Port = pPort;
            ResponseTimeout = 1000;
            MaxAttempts = 1;
            TotalTimeout = -1;
            ResendCommand = 137;
            mTimer = new Stopwatch();
        }

        /// <summary>
        /// Copies settings and delegate references; the copy gets its own stopwatch and a cleared
        /// out-of-sync flag.
        /// </summary>
        public ProtocolSession(ProtocolSession pRoutine)
        {
            mTimer = new Stopwatch();
            Port = pRoutine.Port;
            ResponseTimeout = pRoutine.ResponseTimeout;
            MaxAttempts = pRoutine.MaxAttempts;
            TotalTimeout = pRoutine.TotalTimeout;
            ResendCommand = pRoutine.ResendCommand;
            UseCodedErrors = pRoutine.UseCodedErrors;
            UseLongFrame = pRoutine.UseLongFrame;
            Step = pRoutine.Step;
            Validator = pRoutine.Validator;
            ShouldRetry = pRoutine.ShouldRetry;
            IsEvent = pRoutine.IsEvent;
            BuildAck = pRoutine.BuildAck;
            Notify = pRoutine.Notify;
            StatusDecoder = pRoutine.StatusDecoder;
        }

        public void SetValidator(ResponseValidator pValidator)
        {
            Validator = pValidator;
        }

        public CancelCallback GetStep()
        {
            return Step;
        }

        /// <summary>
        /// Reads with a limit of 1 until a read returns nothing while in sync. Event packets are
        /// acknowledged and notified, and other packets are discarded. A null read after garbage
        /// keeps the loop going, and after 102 reads without a clean empty read it throws.
        /// </summary>
        private void DrainReceiveBuffer()
        {
            int iRounds = 0;

            do
            {
                Packet iPending = ReadPacket(1);

                if (iPending == null && !mOutOfSync)
                {
                    return;
                }

                if (iPending != null && IsEvent(iPending))
                {
                    Packet iAck = BuildAck(iPending);

                    if (iAck != null)
                    {
                        Port.Write(iAck.ToBytes(false));
                    }

                    Notify(iPending);
                }
            }
            while (iRounds++ <= 100);

            throw new ProtocolException("Unable to drain recv buffer");
        }

        public Packet SendCommand(Packet pRequest, int pMaxAttempts = -1)
        {
            int iTotalTimeout = TotalTimeout;

            // Example: ResponseTimeout 1000 with TotalTimeout -1 gives a 3000 ms budget for all
            // attempts.
            if (iTotalTimeout <= 0)
            {
                iTotalTimeout = ResponseTimeout * 3;
            }

            if (pMaxAttempts < 1)
            {
                pMaxAttempts = MaxAttempts;
            }

            byte[] iRequestData = pRequest.ToBytes(UseLongFrame);

            mTimer.Restart();
            Exception iLastError = null;

            // Both limits are checked only before an attempt starts, so the last attempt can run
            // past the budget.
            for (int iAttempt = 1; iAttempt <= pMaxAttempts && mTimer.ElapsedMilliseconds < iTotalTimeout; iAttempt++)
            {
                /* send command */
                if (iAttempt > 1)
                {
                    Step(ResendCommand);
                    Port.Log("Preparing to resend due to " + iLastError.Message, true);
                }
                else
                {
                    Step(0);
                }

                // Clears stale replies and events before writing, so an old packet cannot be taken
                // as this request's response.
                DrainReceiveBuffer();
                Port.Write(iRequestData, 0);

                iLastError = null;

                Packet iResponse = ReadPacket(ResponseTimeout);

                if (iResponse != null)
                {
                    // An event instead of a reply is acknowledged but still uses up one attempt,
                    // recorded as an unexpected-event error.
                    if (IsEvent(iResponse))
                    {
                        Packet iAck = BuildAck(iResponse);

                        if (iAck != null)
                        {
                            Port.Write(iAck.ToBytes(false));
                        }

                        Notify(iResponse);
                        iLastError = new ProtocolException("Unexpected event");
                        continue;
                    }

                    string iErrorMessage = Validator(pRequest, iResponse);

                    if (iErrorMessage == null)
                    {
                        return iResponse;
                    }

                    // A decoded device status, when present, replaces the validator's text in the
                    // error and in the retry decision.
                    string iStatusMessage = StatusDecoder(iResponse);

                    if (iStatusMessage != null)
                    {
                        iErrorMessage = iStatusMessage;
                    }

                    if (UseCodedErrors)
                    {
                        iLastError = new CodedException(iErrorMessage, DescribeExchange(pRequest, iResponse));
                    }
                    else
                    {
                        iLastError = new MismatchException(iErrorMessage, DescribeExchange(pRequest, iResponse));
                    }

                    // A rejected reply is retried only when the predicate accepts the message;
                    // otherwise the loop ends and the error is thrown.
                    if (ShouldRetry(iErrorMessage))
                    {
                        continue;
                    }

                    break;
                }

                // No packet: a garbled read gives a malformed-response error, while plain silence
                // gives a timeout error.
                if (mOutOfSync)
                {
                    iLastError = new MalformedResponseException();
                }
                else if (UseCodedErrors)
                {
                    iLastError = new CodedException("KEY_TIMEOUT", "");
                }
                else
                {
                    iLastError = new NoResponseException();
                }
            }

            throw iLastError;
        }

        private string DescribeExchange(Packet pSent, Packet pReceived)
        {
            // Formats both packets' fields as hex for exception details; for example, Type 26
            // prints as 0x1A.
            return $"Sent Cmd 0x{pSent.Type:X}, "
            + $"Status 0x{pSent.Status:X}; "
            + $"Got Cmd 0x{pReceived.Type:X}, "
            + $"Status 0x{pReceived.Status:X}, "
            + $"LastCmd 0x{pReceived.Timeout:X}";
        }

        /// <summary>
        /// Returns only event packets, acknowledged but not passed to Notify; a non-event packet is
        /// read and dropped, returning null.
        /// </summary>
        public Packet ReceivePacket(int pCmdWaitTimeout)
        {
            Packet iEvent = ReadPacket(pCmdWaitTimeout);

            if (iEvent == null || !IsEvent(iEvent))
            {
                return null;
            }

            Packet iAck = BuildAck(iEvent);

            if (iAck != null)
            {
                Port.Write(iAck.ToBytes(false));
            }

            return iEvent;
        }

        private Packet ReadPacket(int pCmdWaitTimeout)
        {
            Packet iPacket;

            mOutOfSync = false;

            byte[] rawBase = Port.ReadReport(pCmdWaitTimeout);

            // Nothing arrived; the flag stays false, so callers treat this as silence rather than
            // corruption.
            if (rawBase == null)
            {
                return null;
            }

            iPacket = Packet.ParseHeader(rawBase, 0);

            if (iPacket == null)
            {
                mOutOfSync = true;
                return null;
            }

            // Rejects lengths above 0x00A00000 (10,485,760 bytes) as corrupt before allocating the
            // buffer.
            if (iPacket.PayloadLength > 0x00A00000)
            {
                mOutOfSync = true;
                return null;
            }

            if (iPacket.PayloadLength > 0)
            {
                // The buffer holds the payload plus a 2-byte checksum trailer. With
                // PayloadLength = 10 it has 12 bytes: the checksum covers bytes 0 to 9 and is
                // stored at offset 10.
                byte[] iData = new byte[(int) iPacket.PayloadLength + 2];

                // Bytes after the header that arrived with the first read are used first. The
                // remainder is then read with a 250 ms limit.
                int iDataSize = rawBase.Length - Packet.HeaderLength;

                // The first report may hold more than payload plus trailer; the extra bytes are
                // ignored.
                if (iDataSize > iData.Length)
                {
                    iDataSize = iData.Length;
                }

                Array.Copy(rawBase, Packet.HeaderLength, iData, 0, iDataSize);

                // When the remainder does not arrive, null is returned without setting the flag,
                // so SendCommand reports no response. If the first read already filled the buffer,
                // zero bytes are requested.
                if (!Port.TryRead(iData, iDataSize, iData.Length - iDataSize, 250))
                {
                    return null;
                }

                ushort iReceivedChecksum = ByteConverter.ToUInt16(iData, iData.Length - 2);

                int iChecksum = ByteConverter.Crc16(iData, 0, iData.Length - 2);

                if (iReceivedChecksum != iChecksum)
                {
                    mOutOfSync = true;
                    return null;
                }

                // The stored payload leaves out the two checksum bytes.
                iPacket.Payload = new byte[(int) iPacket.PayloadLength];
                Array.Copy(iData, iPacket.Payload, iPacket.Payload.Length);
            }
            else
            {
                // An empty payload is a zero-length array, not null.
                iPacket.Payload = new byte[0];
            }

            return iPacket;
        }
    }
}
