/*
 * Drives an enroller station over a report-based device link. Requests are framed as Packets,
 * given a fresh sequence number on each attempt, retried, and matched to replies by sequence, with
 * a CRC check on any payload. IR commands to a lock or key take two phases: the station
 * acknowledges the request, then reports the outcome as a terminal event read from the same link,
 * and that event's first two data bytes must match the current sequence. Non-terminal events read
 * while a reply is awaited go into a small queue that NextEvent drains. SmartPackets, key and lock
 * serial reads, and card application commands sit on these paths, and all of them share seqNum.
 */
using App.Credentials;
using App.Server;
using Codec;
using NordeVel.KeyApi;
using Nordevel;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;

namespace App.Server.Faults
{
    class EnrollerDevice : IFrameSource, IFrameTransport, IDeviceIdProvider, IDeviceCallbacks, ILockSession, IFrameSink
    {
        delegate bool EventPredicate(IrEvent ev);
        public const int DefaultTimeoutMs = 380;
        /// <summary>
        /// Upper bound for a reply's declared payload length in Exchange and for the bytes
        /// WriteChunk sends per call.
        /// </summary>
        public const int MaxPayloadLength = 4096;
        private const int DefaultAttempts = 3;
        /// <summary>
        /// Sixteen-byte prefix that marks a report as an event rather than a command reply; the
        /// event body starts right after it.
        /// </summary>
        private static readonly byte[] eventMarker = {0x86, 0x8c, 0x10, 0x57, 0xde, 0x38, 0x4e, 0x45, 0x5b, 0x02, 0x6e, 0x26, 0x80, 0x00, 0x3c, 0x9b};
        private DeviceLink link;
        private DeviceId enrollerSerial;
        private CancelCallback cancelCallback;
        private ResponseValidator responseValidator;
        /// <summary>
        /// Incremented before every SendWithRetry attempt. Replies and IR outcome events are
        /// matched against its current value, and ReadKeySerial reuses it as the SmartPacket
        /// sequence.
        /// </summary>
        private ushort seqNum;
        /// <summary>
        /// Holds at most eight non-terminal events that were read while a command reply was
        /// awaited; QueueEvent drops the oldest to keep that bound.
        /// </summary>
        private Queue<IrEvent> eventQueue;
        private bool debug = false; // if true, print debugging messages
        /// <summary>
        /// Consulted first on every pass of WaitForEvent, and its result is returned without
        /// applying the event condition. It defaults to PollEvent, which yields nothing.
        /// </summary>
        public ReaderCallback eventSource = null;
        /// <summary>
        /// Key identity last set or refreshed; while it is null, WaitForKeyRemoval reports removal
        /// at once.
        /// </summary>
        private DeviceId currentKey = null;

        public EnrollerDevice(DeviceLink deviceLink, CancelCallback cancel)
        {
            link = deviceLink;
            cancelCallback = cancel;
            responseValidator = new ResponseValidator(DefaultResponseCheck);
            eventSource = new ReaderCallback(PollEvent);
            eventQueue = new Queue<IrEvent>(8);

            // empty the HID packet buffer
            for (int i = 0; i < 500; i++) {
                // Reads and discards pending reports, up to 500 of them with a 5 ms timeout each,
                // so none is later taken as the reply to a new request. The first empty read ends
                // the drain.
                if (deviceLink.ReadReport(5) == null) {
                    break;
                }
            }
            // Random 16-bit starting sequence; SendWithRetry increments it before each attempt.
            seqNum = (ushort)(new Random().Next() & 0xFFFF);
        }

        /// <summary>
        /// Default event source. It always returns null, so WaitForEvent relies only on link reads
        /// unless eventSource is replaced.
        /// </summary>
        public IrEvent PollEvent() {
            return null;
        }
        public void Disconnect()
        {
            link.Close();
        }

        /// <summary>
        /// Compares the report's first bytes with eventMarker; any difference makes the report a
        /// command reply.
        /// </summary>
        private bool IsEventPacket(byte[] packet)
        {
            for (int i = 0; i < eventMarker.Length; i++)
            {
                if (packet[i] != eventMarker[i])
                {
                    return false;
                }
            }
            return true;
        }

        private IrReply ReadPacket(int timeoutMs)
        {
            // Every link read in this class goes through here, except the constructor drain and
            // the payload continuation in Exchange, so the cancel callback runs once per read.
            cancelCallback(0);
            byte[] packet = link.ReadReport(timeoutMs);
            if (packet == null) {
                return null;
            }
            // Event reports are wrapped as an IrEvent parsed from just after the marker; anything
            // else is returned raw as a reply payload.
            if (IsEventPacket(packet))
            {
                return new IrReply {
                    Event = new IrEvent(packet, eventMarker.Length)
                };
            }
            return new IrReply {
                Payload = packet,
            };
        }

        private Packet Exchange(Packet request, int timeoutMs)
        {
            // clear old messages
            int readTimeout = 0;
            // Drains reports left over from earlier exchanges. The first read does not wait and
            // later ones wait 20 ms; any events found are queued rather than lost.
            while (true)
            {
                IrReply old = ReadPacket(readTimeout);
                if (old == null) {
                    break;
                }
                else if (old.Event != null) {
                    QueueEvent(old.Event);
                }
                readTimeout = 20;
            }

            // The request is written only after the drain, so the first non-event report that
            // follows is taken as its reply.
            link.Write(request.ToBytes(false), 250);
            byte[] data = null;
            Stopwatch w = new Stopwatch();
            w.Start();
            // Reads in 100 ms slices until a non-event report arrives or timeoutMs passes,
            // queueing any events that arrive meanwhile. Because a slice can end past timeoutMs,
            // the wait may exceed it by up to one read.
            do
            {
                IrReply reply = ReadPacket(100);
                if (reply != null)
                {
                    if (reply.Event != null)
                    {
                        QueueEvent(reply.Event);
                    }
                    else
                    {
                        data = reply.Payload;
                        break;
                    }
                }
            } while (w.ElapsedMilliseconds < timeoutMs);
            if (data == null)
                throw new NoResponseException();

            // decode HID response
            Packet response = Packet.ParseHeader(data, 0);
            // A header that fails to parse, or that declares more than MaxPayloadLength bytes, is
            // rejected before any buffer is sized from it.
            if (response == null || response.PayloadLength > MaxPayloadLength)
            {
                throw new MalformedResponseException();
            }
            if (response.PayloadLength > 0)
            {
                // The payload header gives the data length; the two extra bytes are the CRC that
                // follows it, e.g. PayloadLength = 10 means 12 bytes to collect.
                int payloadLen = (int)response.PayloadLength + 2; // have to add 2 to include the CRC
                // Bytes of this first report that follow the header; all of them may belong to the
                // payload.
                int remain = data.Length - Packet.HeaderLength;
                byte[] payload = new byte[payloadLen];
                if (payloadLen <= remain)
                {
                    // the whole response is in a single packet
                    Array.Copy(data, Packet.HeaderLength, payload, 0, payloadLen);
                }
                else
                {
                    // read the partial packet
                    Array.Copy(data, Packet.HeaderLength, payload, 0, remain);

                    // read more HID packets until the whole payload is read
                    w.Restart();
                    // Further reports are appended in order until payloadLen bytes are collected,
                    // and only the missing count is taken from the last one. For example, with 12
                    // needed and 8 held, 4 bytes are copied. Each read waits 100 ms, and an empty
                    // read aborts.
                    while (remain < payloadLen)
                    {
                        data = link.ReadReport(100);
                        if (data == null)
                            throw new ProtocolException("timeout reading response payload");
                        int count = payloadLen - remain;
                        if (count > data.Length)
                            count = data.Length;
                        Array.Copy(data, 0, payload, remain, count);
                        remain += count;
                    }
                }
                // The collected bytes include the two trailing CRC bytes; any nonzero Crc16 result
                // over them is treated as corruption.
                if (ByteConverter.Crc16(payload, 0, -1) != 0)
                {
                    throw new MalformedResponseException();
                }
                // The payload handed back excludes the CRC, so 12 collected bytes become 10.
                response.Payload = ByteConverter.Slice(payload, 0, payload.Length - 2); // the -2 is for the crc
            }
            else
            {
                // Zero-length replies get an empty array, so callers can read Payload.Length
                // without a null check.
                response.Payload = new byte[0];
            }
            return response;
        }

        /// <summary>
        /// Per-attempt timeouts: IR commands (type 5) use 100 ms because the IR result arrives
        /// later as an event; a request-specific Timeout in 1..5000 ms gets 75 ms of margin;
        /// otherwise 400 ms.
        /// </summary>
        private Packet SendWithRetry(Packet request, int attempts)
        {
            // For example, a request with Timeout 1000 waits up to 1075 ms per attempt, while
            // Timeout 0 or 6000 falls back to 400 ms.
            int timeout = 400;
            if (request.Type == ResponseCodes.IrCommand) {
                //special case for ir commands (because they have their own timeout that can vary greatly)
                timeout = 100;
            } else if (request.Timeout > 0 && request.Timeout <= 5000) {
                timeout = request.Timeout + 75;
            }

            // This placeholder is thrown only if attempts is zero or less, since every executed
            // attempt replaces it.
            ProtocolException lastError = new ProtocolException("all attempts failed");
            for (int i = 0; i < attempts; i++)
            {
                cancelCallback(0);
                if (i > 0) {
                    // Between attempts the method pauses 133 ms and logs the type, status and
                    // previous error.
                    Thread.Sleep(133);
                    Nordevel.SupportLog.log("Retry Cmd " + request.Type + "/" + request.Status + " due to: " + lastError.Message);
                }

                // A fresh sequence per attempt means a late reply to an earlier attempt fails the
                // sequence check in CheckResponse and is retried rather than accepted.
                seqNum++;
                request.Sequence = seqNum;
                Packet response;
                try {
                    response = Exchange(request, timeout);
                }
                catch (ProtocolException e) {
                    // Any ProtocolException from Exchange, such as a payload read timeout, is
                    // retried; other exceptions leave the method at once.
                    lastError = e;
                    continue; // retry on protocol error
                }
                bool retry;
                lastError = CheckResponse(request, response, out retry);
                if (lastError == null) {
                    return response;
                }
                // Errors that CheckResponse marks as final, such as an Error reply, are thrown
                // without using the remaining attempts.
                if (!retry) {
                    throw lastError;
                }
            }
            // After all attempts, the error from the last one is thrown.
            throw lastError;
        }

        /// <summary>
        /// Returns null on success, or the error with retry set for sequence mismatches and
        /// transient card errors. Type 224 carries a text error; 225 carries a code in Status and
        /// optional text.
        /// </summary>
        private ProtocolException CheckResponse(Packet request, Packet response, out bool retry)
        {
            retry = false;
            // Checked before the reply type, so a reply to an earlier attempt is never read as
            // success.
            if (response.Sequence != request.Sequence)
            {
                retry = true; // mismatch of sequence numbers - retry without error
                return new ProtocolException("seqNum mismatch");
            }
            if (response.Type == ResponseCodes.Ok) {
                return null;
            }
            if (response.Type == ResponseCodes.Error)
            {
                return new ProtocolException("error \"" + Encoding.UTF8.GetString(response.Payload) + "\"");
            }
            // 225 is ResponseCodes.ErrorWithSeq. The code in Status decides, through IsTransient,
            // whether SendWithRetry tries again.
            if (response.Type == 225)
            {
                string info = null;
                if (response.Payload.Length != 0)
                {
                    info = Encoding.UTF8.GetString(response.Payload);
                }
                DesfireException error = new DesfireException(response.Status, info);
                retry = error.IsTransient();
                return error;
            }
            // Any other reply type is final and is not retried.
            return new ProtocolException("invalid response: " + response.Type);
        }

        private void QueueEvent(IrEvent ev)
        {
            // Terminal events are dropped here; ExecuteIr consumes them by reading the link
            // directly.
            if (ev.IsTerminal()) return;

            // discard old events
            while (eventQueue.Count >= 8) {
                // Keeps the queue at eight events or fewer, dropping the oldest first.
                eventQueue.Dequeue();
            }

            // Age is measured from queueing; WaitForEvent skips events older than 500 ms.
            ev.ReceivedAt = new Stopwatch();
            ev.ReceivedAt.Start();
            eventQueue.Enqueue(ev);
        }

        private IrEvent WaitForEvent(int timeoutMs, EventPredicate condition)
        {
            // see if it's in the concurrency queue
            while (eventQueue.Count > 0) {
                // Queued events are consumed in arrival order. Those older than 500 ms, or failing
                // the condition, are discarded and not put back.
                IrEvent queued = eventQueue.Dequeue();
                if (queued.ReceivedAt.ElapsedMilliseconds < 500 && condition(queued)) { // 0.5s expiration
                    return queued; // pull from queue
                }
            }

            // read packets directly
            int readTimeoutMs = 100;
            // Each link read waits 100 ms, or less when a shorter positive timeout is given;
            // timeoutMs 40 gives 40 ms reads. A timeout of zero still makes one 100 ms pass, and a
            // negative one waits without limit.
            if (timeoutMs > 0 && readTimeoutMs > timeoutMs)
            {
                readTimeoutMs = timeoutMs;
            }
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            do
            {
                // Events from another source, such as the card long poll, come first.
                IrEvent polled = eventSource();
                if (polled != null)
                {
                    return polled; // condition is now true
                }
                IrReply reply = ReadPacket(readTimeoutMs);
                // Events read here that fail the condition are dropped rather than queued.
                if (reply != null && reply.Event != null && condition(reply.Event))
                {
                    return reply.Event; // we read one that meets the condition
                }
            } while (timeoutMs < 0 || stopwatch.ElapsedMilliseconds < timeoutMs);
            return null; // we timed out
        }

        public void Poll()
        {
            // no-op for this device
        }

        public void SetEnabled(bool enabled)
        {
            // no-op for this device
        }

        public void Configure(LockFlags flags, int timeout = -1, LockFlags mask = LockFlags.None, int interval = 250)
        {
            // no-op for this device
        }

        private bool IsNotTerminal(IrEvent ev)
        {
            return !ev.IsTerminal();
        }

        /// <summary>
        /// Waits for the next non-terminal event; the default of -1 waits until one arrives.
        /// </summary>
        public IrEvent NextEvent(int timeoutMs = -1)
        {
            return WaitForEvent(timeoutMs, new EventPredicate(this.IsNotTerminal));
        }

        /// <summary>
        /// Does not detect keys: it sleeps delayMs and always returns null.
        /// </summary>
        public DeviceId WaitForKey(int delayMs)
        {
            Thread.Sleep(delayMs);
            return null;
        }
        public void SetCurrentKey(DeviceId key)
        {
            currentKey = key;
        }
        /// <summary>
        /// With no current key it reports removal at once; otherwise it sleeps delayMs and reports
        /// the key as still present.
        /// </summary>
        public bool WaitForKeyRemoval(int delayMs)
        {
            // match reader behavior
            if (currentKey == null) {
                return true;
            }
            Thread.Sleep(delayMs);
            return false;
        }

        /// <summary>
        /// With refresh, the key serial is read over IR and stored; if that read throws, currentKey
        /// keeps its old value.
        /// </summary>
        public DeviceId GetKeyId(bool refresh = false)
        {
            if (refresh) {
                currentKey = ReadKeySerial(DefaultAttempts);
            }
            return currentKey;
        }

        public string GetName()
        {
            return "RFID Enroller";
        }

        public bool ReconnectsAfterFirmware()
        {
            return false;
        }

        public bool IsKeyWired()
        {
            return false;
        }

        /// <summary>
        /// Reads the enroller's own serial once and caches it. A failed read throws and leaves the
        /// cache empty for the next call.
        /// </summary>
        public DeviceId GetVersion() {
            if (enrollerSerial == null) {
                enrollerSerial = ReadEnrollerSerial();
            }
            return enrollerSerial;
        }

        public void EchoTest(int length)
        {
            // set param
            Packet param = new Packet(0, 0);
            param.Type = ResponseCodes.Echo;
            param.Payload = new byte[length];
            // Fills the bytes 1, 2, 3 and so on, wrapping after 255 to 0: index 254 holds 255 and
            // index 255 holds 0. The reply must match in both size and content.
            for (int i = 0; i < param.Payload.Length; i++) {
                param.Payload[i] = (byte)((i + 1) & 0xFF);
            }

            // run command
            Packet buf = SendWithRetry(param, DefaultAttempts);

            // checks
            if (buf.Payload.Length != param.Payload.Length) {
                throw new ProtocolException("echo wrong size");
            }
            if (!buf.Payload.SequenceEqual(param.Payload)) {
                throw new ProtocolException("echo wrong data");
            }
        }

        public DeviceId ReadEnrollerSerial()
        {
            // set param
            Packet param = new Packet(0, 0);
            param.Type = ResponseCodes.ReadSerial;

            // run request
            DeviceId ret = new DeviceId(SendWithRetry(param, DefaultAttempts).Payload, 0);
            // A serial that fails its own validity check is raised as a protocol error rather than
            // returned.
            if (!ret.IsValid()) {
                throw new ProtocolException("corrupt enroller serial");
            }
            return ret;
        }

        /// <summary>
        /// Builds the message from bytes 2 and 3 of a failed IR event: byte 2 selects the failure
        /// kind, and byte 3 is the device's error code used for kind 3.
        /// </summary>
        static private string DescribeIrError(byte[] data) {
            int subMsgId = data[2];
            int errorCode = data[3];
            switch (subMsgId)
            {
                case 1:
                // EnrollerException.IsSyncFail compares against this exact text, so changing it
                // changes how Ping and TryReadKeySerial react to sync failures.
                return "IR SyncFail";
                case 2:
                return "IR RespTimeout";
                case 3:
                return "IR device responded with err code " + errorCode;
                case 4:
                return "IR CorruptResponse";
                case 5:
                return "IR RecvFail";
                case 6:
                return "IR timeout while reading payload";
                default:
                return "IR Err " + subMsgId;
            }
        }

        private byte[] ExecuteIr(IrCommandRequest irCmd)
        {
            Packet param = new Packet(0, 0);
            param.Type = ResponseCodes.IrCommand;
            // Packs the command into Param1, with the command in bits 0–7, the subcommand in 8–15
            // and the address in 16–31. For example, command 0x31, subcommand 2 and address 0 give
            // 0x00000231.
            param.Param1 = (uint)irCmd.Command | ((uint)irCmd.Subcommand << 8) | ((uint)irCmd.Address << 16);
            param.Param2 = (uint)irCmd.TimeoutMs; // timeout field
            param.Payload = irCmd.Data;

            // send request - with no response since it can take multiple seconds
            SendWithRetry(param, DefaultAttempts);

            // wait for response
            Stopwatch w = new Stopwatch();
            // The station acknowledges the request first, and the outcome comes later as a
            // terminal event, awaited here for up to 2250 ms in 100 ms reads. Non-terminal events
            // read in this loop are dropped, not queued.
            IrEvent ev = null;
            w.Start();
            do
            {
                IrReply reply = ReadPacket(100);
                if (reply != null && reply.Event != null && reply.Event.IsTerminal())
                {
                    ev = reply.Event;
                    break; // we read one that meets the condition
                }
            } while (w.ElapsedMilliseconds < 2250); // timeout = 2.25s (min timeout is 2s)
            if (ev == null)
                throw new ProtocolException("enroller did not respond to IR command");

            //enroller response packet: seqnum, reply code, lock ID (if needed), reply payload
            //recall that packetType/payloadLen/seqnum is processed by lower levels, not this code
            ushort seqCheck = ByteConverter.ToUInt16(ev.Data, 0);
            // The event's first two bytes must equal seqNum, which still holds the sequence of the
            // attempt SendWithRetry sent last.
            if (seqCheck != seqNum)
                throw new ProtocolException("IR event seqNum mismatch (" + seqCheck + " != " + seqNum + ")");
            // A failed outcome becomes an EnrollerException, the only error ExecuteIrWithRetry
            // retries.
            if (ev.Kind == IrEventKind.IrCommandFailed) {
                throw new EnrollerException(DescribeIrError(ev.Data));
            }
            byte[] payload;
            // With four or more bytes, bytes 2–3 are the device's response sequence and the rest
            // is the reply payload. Shorter events carry no payload, so it is fetched with a
            // follow-up type 6 request. That request names the acknowledged sequence in Status and
            // returns the response sequence in its own Status.
            if (ev.Data.Length >= 4) {
                irCmd.ResponseSeq = ByteConverter.ToUInt16(ev.Data, 2);
                payload = ByteConverter.Slice(ev.Data, 4, ev.Data.Length);
            } else {
                param.Type = 6; // ir event
                param.Status = seqCheck;
                param.Param1 = 0; // doesn't matter
                param.Payload = null;
                Packet ret = SendWithRetry(param, DefaultAttempts);
                irCmd.ResponseSeq = ret.Status;
                payload = ret.Payload;
            }
            // This shortfall is a plain ProtocolException, so ExecuteIrWithRetry does not retry
            // it.
            if (payload.Length < irCmd.MinResponseLength)
                throw new ProtocolException("IR response too short (got " + payload.Length + ", needed at least " + irCmd.MinResponseLength + ")");
            return payload;
        }

        /// <summary>
        /// Retries only on EnrollerException, meaning failure events reported over IR; any other
        /// ProtocolException from ExecuteIr ends the loop at once. Before each retry the cancel
        /// callback receives 133.
        /// </summary>
        private byte[] ExecuteIrWithRetry(IrCommandRequest irCmd, int attempts)
        {
            // Thrown only when attempts is zero or less; otherwise the last failure is rethrown.
            EnrollerException lastError = new EnrollerException("all attempts failed");
            for (int i = 0; i < attempts; i++)
            {
                if (i > 0) {
                    cancelCallback(133);
                }
                try {
                    return ExecuteIr(irCmd);
                } catch (EnrollerException e) {
                    lastError = e;
                }
            }
            throw lastError;
        }

        /// <summary>
        /// Sends a raw IR command and returns the reply with Address set to the device's response
        /// sequence, not the address that was sent.
        /// </summary>
        public DeviceFrame SendCommand(int command, int status, int address, byte[] data = null, int minLength = 0, int timeout = -1)
        {
            // set parameters and add it to the queue
            IrCommandRequest p = new IrCommandRequest();
            p.Command = (byte)(command & 0xFF);
            p.Subcommand = (byte)(status & 0xFF);
            p.Address = (ushort)(address & 0xFFFF);
            p.Data = data;
            p.MinResponseLength = minLength;
            // Timeouts from 1 to 3999 ms pass through unchanged. Any other value, including the
            // default -1, becomes 500 ms, so 5000 also gives 500.
            if (timeout > 0 && timeout < 4000) {
                p.TimeoutMs = timeout;
            } else {
                p.TimeoutMs = 500;
            }

            // execute
            DeviceFrame ret = new DeviceFrame();
            ret.Payload = ExecuteIrWithRetry(p, DefaultAttempts);
            ret.Command = p.Command;
            ret.Status = p.Subcommand;
            ret.Address = p.ResponseSeq;
            return ret;
        }
        /// <summary>
        /// Lock serial query that needs at least 8 reply bytes. An invalid serial is logged as hex
        /// before the error is raised.
        /// </summary>
        public DeviceId ReadLockSerial(int attempts = DefaultAttempts)
        {
            IrCommandRequest p = new IrCommandRequest();
            p.Command = 0x31;
            p.Subcommand = 2;
            p.TimeoutMs = 150;
            p.MinResponseLength = 8;
            DeviceId ret = new DeviceId(ExecuteIrWithRetry(p, attempts), 0);
            if (!ret.IsValid()) {
                SupportLog.log(ByteConverter.ToHex(ret.GetBytes(), false));
                throw new ProtocolException("corrupt lock serial");
            }
            return ret;
        }

        /// <summary>
        /// Same as SendCommand, but at least two reply bytes are required.
        /// </summary>
        public DeviceFrame SendCommandShort(int command, int status, int address, byte[] data = null, int timeout = -1)
        {
            return SendCommand(command, status, address, data, 2, timeout);
        }

        public byte[] ReadEndpoint(ConfigOption option, int offset, int length) {
            throw new UserFacingException(I18N._T("unsupported.key.type"));
        }

        public void WriteEndpoint(ConfigOption option, int offset, byte[] data, ProgressCallback progress = null)
        {
            throw new UserFacingException(I18N._T("unsupported.key.type"));
        }

        /// <summary>
        /// Initial validator; it only returns a fixed message saying no validator was set.
        /// </summary>
        private string DefaultResponseCheck(Packet request, Packet response)
        {
            return "setResponseCheckFunc was not called";
        }

        public void SetValidator(ResponseValidator validator)
        {
            responseValidator = validator;
        }
        public CancelCallback GetStep() {
            return cancelCallback;
        }
        public KeyClient CreateKeyClient(DeviceId key)
        {
            return new KeyClient(this, key);
        }

        public KeyDeviceRegisters CreateKeyRegisters(DeviceId key) {
            throw new UserFacingException(I18N._T("unsupported.key.type"));
        }

        /// <summary>
        /// Handles only type 85, as a SmartPacket whose packet type comes from request.Sequence and
        /// whose sequence comes from request.SmartSequence; the reply's first two bytes become the
        /// response Sequence. ProtocolExceptions, including the type 80 rejection, are retried
        /// until attempts run out or 5000 ms have passed. The NotImplementedException for other
        /// types escapes on the first pass.
        /// </summary>
        public Packet SendCommand(Packet request, int attempts = -1)
        {
            Packet response = new Packet(0, 0);
            Exception lastError = null;
            // Zero or negative attempts fall back to three.
            if (attempts < 1) {
                attempts = DefaultAttempts;
            }
            Stopwatch w = new Stopwatch();
            w.Start();
            for (int i = 0; i < attempts; i++) {
                cancelCallback(0);
                if (i > 0 && debug) {
                    SupportLog.log("Enroller.sendWebHead: resending " + request.Type + " due to " + lastError);
                }
                try
                {
                    if (request.Type == 85)
                    {
                        // Makes a single SmartPacket attempt per pass; this loop supplies the
                        // retries.
                        response.Payload = SendSmartPacket(request.Sequence, request.SmartSequence, request.Payload, 1);
                        ushort seqVal = ByteConverter.ToUInt16(response.Payload, 0);
                        response.Type = ResponseCodes.Ok;
                        response.Sequence = seqVal;
                        response.SmartSequence = request.SmartSequence;
                        
                        if (debug) {
                            SupportLog.log("resp PT " + seqVal.ToString("X") + ", payload " + response.Payload.Length);
                        }
                        return response;
                    } else if (request.Type == 80) {
                        throw new ProtocolException("cWFKWriteFile not supported");
                    } else {
                        throw new NotImplementedException("WebHead Cmd " + request.Type + " not implemented for the Encoder 10");
                    }
                }
                catch (ProtocolException e) {
                    lastError = e;
                }
                if (w.ElapsedMilliseconds > 5000) {
                    break;
                }
            }
            throw lastError;

        }

        /// <summary>
        /// Sends a SmartPacket over IR as command 16, with the sequence in the address field, then
        /// requires the device's response sequence to match it.
        /// </summary>
        private byte[] SendSmartPacket(ushort packetType, ushort seq, byte[] payload, int attempts)
        {
            if (payload == null) {
                payload = new byte[0];
            }
            // Payloads above MaxSmartPacketSize (2560 bytes) are refused before anything is sent.
            if (payload.Length > ResponseCodes.MaxSmartPacketSize) {
                throw new ArgumentException("SmartPacket over IR cannot exceed " + ResponseCodes.MaxSmartPacketSize);
            }
            // Packet type 0xFF39 ignores the caller's payload and sends only its own two-byte
            // type; every other type needs a payload of at least two bytes.
            if (packetType == 0xFF39) {
                payload = new byte[2];
                ByteConverter.WriteUInt16(packetType, payload, 0);
            } else if (payload.Length < 2) {
                throw new ArgumentException("SmartPacket payload too short (packet type " + packetType + ")");
            }


            if (debug) {
                SupportLog.log("SmartPacket 0x" + packetType.ToString("X") + ", seq " + seq + ", payload " + payload.Length);
            }
            // set parameters and add it to the queue
            IrCommandRequest p = new IrCommandRequest();
            p.Command = 16; // SmartPacket
            p.Subcommand = 213; // magic value
            p.Address = seq;
            p.Data = payload;
            p.MinResponseLength = 2; // len - this len is the overhead of the response packet - cmd-sy etc.
            p.TimeoutMs = 1500; // timeout

            // execute
            byte[] ret = ExecuteIrWithRetry(p, attempts);
            // The response sequence comes from ExecuteIr's event or its follow-up request; a
            // mismatch is a ProtocolException.
            if (p.ResponseSeq != seq) {
                throw new ProtocolException("SmartPacket response has wrong seqNum");
            }

            return ret;
        }
        /// <summary>
        /// Asks the key for its basic info using a SmartPacket whose payload is just the type code
        /// and whose sequence is the current seqNum. The reply must be at least 10 bytes long and
        /// begin with 0xFF02, and the serial is read from byte 2 onward.
        /// </summary>
        public DeviceId ReadKeySerial(int attempts = DefaultAttempts)
        {
            byte[] data = new byte[2];
            ByteConverter.WriteUInt16((ushort)0xFF20, data, 0);
            byte[] ret = SendSmartPacket(0xFF20, seqNum, data, attempts); // sptBasicInfo
            if (ret.Length < 10 || ByteConverter.ToUInt16(ret, 0) != 0xFF02) {
                throw new ProtocolException("sptBasicInfo bad response");
            }
            DeviceId serial = new DeviceId(ret, 2);
            if (!serial.IsValid()) {
                throw new ProtocolException("corrupt key serial");
            }
            return serial;
        }

        /// <summary>
        /// Single-attempt read that returns null on an IR failure event and logs the failure unless
        /// it was a sync failure; other protocol errors still propagate.
        /// </summary>
        public DeviceId TryReadKeySerial()
        {
            try
            {
                return ReadKeySerial(1);
            }
            catch (EnrollerException ex)
            {
                if (!ex.IsSyncFail())
                {
                    SupportLog.log(ex);
                }
                return null;
            }
        }

        /// <summary>
        /// Makes one try of command 0xFE with a 150 ms device timeout and returns false only on a
        /// sync failure. Other failure events and a successful reply both return true, and non-IR
        /// protocol errors propagate.
        /// </summary>
        public bool Ping()
        {
            IrCommandRequest p = new IrCommandRequest();
            p.Command = 0xFE;
            p.TimeoutMs = 150; // timeout

            try {
                ExecuteIr(p);
            }
            catch (EnrollerException ex) {
                if (ex.IsSyncFail()) {
                    return false;
                }
            }
            return true;
            
        }
        /// <summary>
        /// Sends the bytes accumulated by a PacketBuilder as a single type 10 station request.
        /// </summary>
        public void SendBuffer(PacketBuilder builder)
        {
            Packet param = new Packet(0, 0);
            param.Type = 10;
            param.Payload = builder.ToArray();
            SendWithRetry(param, DefaultAttempts);
        }
        
        public void SetTimeoutSeconds(uint seconds)
        {
            Packet param = new Packet(0, 0);
            param.Type = ResponseCodes.SetTimeout;
            // The timeout is sent in milliseconds, so 30 seconds becomes 30000.
            param.Param1 = seconds * 1000;
            SendWithRetry(param, DefaultAttempts);
        }
        /// <summary>
        /// Sends at most MaxPayloadLength bytes starting at offset and returns the next offset;
        /// e.g. 10000 bytes at offset 8192 sends 1808 and returns 10000. Param2 always carries the
        /// total length.
        /// </summary>
        public int WriteChunk(byte[] data, int offset)
        {
            Packet param = new Packet(0, 0);
            param.Type = 7;
            param.Param1 = (uint)offset;
            param.Param2 = (uint)data.Length;
            // A Timeout of 5000 gives each attempt 5075 ms in SendWithRetry. The returned offset
            // reaches data.Length once the last chunk has been sent.
            param.Timeout = 5000;
            int count = data.Length - offset;
            if (count > MaxPayloadLength) {
                count = MaxPayloadLength;
            }
            param.Payload = ByteConverter.Slice(data, offset, offset + count);
            SendWithRetry(param, DefaultAttempts);
            return offset + count;
        }
        public void Finish()
        {
            Packet param = new Packet(0, 0);
            param.Type = 8;
            // Each attempt waits up to 1075 ms under SendWithRetry's timeout rule.
            param.Timeout = 1000; // timeout
            SendWithRetry(param, DefaultAttempts);
        }

        public string ReadMemlog()
        {
            Packet param = new Packet(0, 0);
            param.Type = 11;
            // The station replies with its log as UTF-8 text in the payload.
            return Encoding.UTF8.GetString(SendWithRetry(param, DefaultAttempts).Payload);
        }

        /// <summary>
        /// Accepts exactly 12 bytes whose first byte is from 4 to 11.
        /// </summary>
        static private bool IsValidAppId(byte[] appIdBytes) {
            return (appIdBytes.Length == ResponseCodes.AppIdLength && appIdBytes[0] >= 4 && appIdBytes[0] < 12);
        }

        public void CreateApp(CreateAppRequest request)
        {
            // Rejects an app ID outside 1 to 0xFFFFFE or a key that is not 16 bytes. The app ID
            // bytes are rejected only when the file settings are also shorter than 4 bytes.
            if (request.AppId == 0 || request.AppId >= 0xFFFFFF
             || request.AppKey.Length != ResponseCodes.KeyLength
             || (!IsValidAppId(request.AppIdBytes) && request.FileSettings.Length < 4)) {
                throw new ArgumentException("invalid params to desfireCreateApp");
            }
            Packet param = new Packet(0, 0);
            param.Type = 12; // create app
            param.Status = 3; // new param-set
            param.Param1 = request.AppId;
            // Fixed 252-byte payload: the app ID bytes (12 when valid), 16 key bytes, one length
            // byte, then the file settings, which leaves 223 bytes for them. Unused bytes stay
            // zero.
            byte[] payload = new byte[252];
            int idx = 0;
            ByteConverter.WriteBytes(payload, request.AppIdBytes, ref idx);
            ByteConverter.WriteBytes(payload, request.AppKey, ref idx);
            payload[idx++] = (byte)request.FileSettings.Length;
            ByteConverter.WriteBytes(payload, request.FileSettings, ref idx);
            param.Payload = payload;
            SendWithRetry(param, DefaultAttempts);
        }

        public void Authenticate(AuthenticateRequest request)
        {
            // Uses the same app ID range as CreateApp, but here the app ID bytes must always pass
            // the check.
            if (request.AppId < 1 || request.AppId >= 0xFFFFFF
             || request.AuthKey.Length != ResponseCodes.KeyLength
             || !IsValidAppId(request.AppIdBytes)) {
                throw new ArgumentException("invalid params to desfireAuthenticate");
            }
            Packet param = new Packet(0, 0);
            param.Type = 12; // group/app command
            param.Status = 6; // authenticate
            param.Param1 = request.AppId;
            // 32-byte payload: the app ID bytes at 0–11, the key number at 12, three zero bytes at
            // 13–15 and the key at 16–31.
            byte[] payload = new byte[32];
            int idx = 0;
            ByteConverter.WriteBytes(payload, request.AppIdBytes, ref idx);
            payload[idx++] = request.KeyNo;
            idx += 3;
            ByteConverter.WriteBytes(payload, request.AuthKey, ref idx);
            param.Payload = payload;
            var rsp = SendWithRetry(param, DefaultAttempts);
            // The station confirms authentication with this reply code in Param2; any other value
            // counts as failure even though the packet was accepted.
            if (rsp.Param2 != 20331) // reply code
            {
                throw new ProtocolException("desfireAuthenticate wrong response");
            }
        }

        public void DeleteApp(uint appId, byte[] groupPK)
        {
            // groupPK must pass the same 12-byte check as app ID bytes and is sent unchanged as
            // the payload.
            if (appId == 0 || appId >= 0xFFFFFF || !IsValidAppId(groupPK))
            {
                throw new ArgumentException("invalid params to desfireDeleteApp");
            }
            Packet param = new Packet(0, 0);
            param.Type = 12; // group/app command
            param.Status = 4; // deleteApp
            param.Param1 = appId;
            param.Payload = groupPK;
            SendWithRetry(param, DefaultAttempts);
        }
    }
}
