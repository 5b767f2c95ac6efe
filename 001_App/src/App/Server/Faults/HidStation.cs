using System;
using System.Diagnostics;
using System.Text;
using App.Credentials;
using Codec;
using NordeVel.KeyApi;

namespace App.Server.Faults
{
    /// <summary>
    /// USB (HID) station (PID 328) that a key is put on. It speaks the Packet protocol through a
    /// ProtocolSession: its own commands, and SmartPackets (type 85) that it relays to the key on
    /// it. It reports a key put on or taken off as an event (Status = 1 or 0), repeated until acked.
    /// </summary>
    public class HidStation : IFrameSource
    {
        // Packet types of the USB station and the USB keys. Replies are 32 (done), 224 (error
        // text) or 225 (error code in Status, text in the payload), with the request's type in
        // Timeout and its SmartSequence. Events are 64, acked with 33 carrying the event's Sequence.
        private const int ReadId = 3;
        private const int WriteSerial = 4;
        private const int FirmwareChunk = 7;
        private const int Reboot = 8;
        private const int Reply = 32;
        private const int Ack = 33;
        private const int Event = 64;
        private const int ErrorText = 224;
        private const int ErrorCode = 225;
        private const int ChunkSize = 2048;
        private const string WrongReply = "reply to another request";

        private DeviceLink link;
        private ProtocolSession session;
        private DeviceId station;
        private DeviceId key;
        /// <summary>
        /// Whether a key is on, from the last key event or key read; null before either.
        /// </summary>
        private bool? keyOn;

        public HidStation(DeviceLink link, CancelCallback waiter)
        {
            this.link = link;
            session = Connect(link, waiter, OnEvent);
        }

        /// <summary>
        /// The packet session of a USB station or key on the link; notify gets its events.
        /// </summary>
        internal static ProtocolSession Connect(DeviceLink link, CancelCallback step, EventNotifier notify)
        {
            ProtocolSession session = new ProtocolSession(link);
            session.ResponseTimeout = 1500;
            session.TotalTimeout = 5000;
            session.MaxAttempts = 3;
            session.UseCodedErrors = true;
            session.Step = step;
            session.Validator = (request, reply) =>
                reply.Timeout != request.Type || reply.SmartSequence != request.SmartSequence ? WrongReply : reply.Type != Reply ? "error reply " + reply.Type : null;
            session.StatusDecoder = reply =>
                reply.Type == ErrorText || reply.Type == ErrorCode && reply.Payload.Length > 0 ? Encoding.UTF8.GetString(reply.Payload)
                : reply.Type == ErrorCode ? "error " + reply.Status : null;
            session.ShouldRetry = error => error == WrongReply;
            session.IsEvent = packet => packet.Type == Event;
            session.BuildAck = packet => new Packet(Ack, 0) { Sequence = packet.Sequence };
            session.Notify = notify;
            return session;
        }

        private Packet Send(int type, byte[] payload = null)
        {
            Packet request = new Packet(type, 0);
            request.Payload = payload;
            return session.SendCommand(request);
        }

        private void OnEvent(Packet keyEvent)
        {
            keyOn = keyEvent.Status != 0;
            key = null;
        }

        /// <summary>
        /// The station's own id, read once (again after Transmit).
        /// </summary>
        public DeviceId GetVersion()
        {
            if (station == null)
            {
                station = new DeviceId(Send(ReadId).Payload, 0);
            }
            return station;
        }

        /// <summary>
        /// Writes the station's 4-byte serial.
        /// </summary>
        public void Transmit(byte[] serial)
        {
            Send(WriteSerial, serial);
            station = null;
        }

        /// <summary>
        /// Writes a firmware image, which the station runs after it restarts (Disconnect).
        /// </summary>
        public void WriteFirmware(byte[] image)
        {
            for (int offset = 0; offset < image.Length; offset += ChunkSize)
            {
                Packet request = new Packet(FirmwareChunk, 0);
                request.Param1 = (uint)offset;
                request.Param2 = (uint)image.Length;
                request.Payload = ByteConverter.Slice(image, offset, Math.Min(image.Length, offset + ChunkSize));
                session.SendCommand(request);
            }
        }

        /// <summary>
        /// Restarts the station and closes the link: it comes back as a new device.
        /// </summary>
        public void Disconnect()
        {
            Send(Reboot);
            link.Close();
        }

        public string GetName()
        {
            return "USB Station";
        }

        /// <summary>
        /// The key on the station, or null. Force (or nothing known yet) asks the key itself.
        /// </summary>
        public DeviceId GetKeyId(bool force = false)
        {
            if (force || keyOn == null || keyOn == true && key == null)
            {
                try
                {
                    key = CreateKeyClient(null).GetBasicInfo().Key;
                }
                catch (CodedException)
                {
                    key = null;
                }
                catch (ProtocolException)
                {
                    key = null;
                }
                keyOn = key != null;
            }
            return key;
        }

        /// <summary>
        /// Waits up to timeout ms for a key to be put on and returns it, or null.
        /// </summary>
        public DeviceId WaitForKey(int timeout)
        {
            Stopwatch waited = Stopwatch.StartNew();
            while (GetKeyId(false) == null && waited.ElapsedMilliseconds < timeout)
            {
                WaitEvent(timeout - (int)waited.ElapsedMilliseconds);
            }
            return key;
        }

        /// <summary>
        /// Waits up to timeout ms for the key to be taken off; true once it is.
        /// </summary>
        public bool WaitForKeyRemoval(int timeout)
        {
            Stopwatch waited = Stopwatch.StartNew();
            while (keyOn != false && waited.ElapsedMilliseconds < timeout)
            {
                WaitEvent(timeout - (int)waited.ElapsedMilliseconds);
            }
            return keyOn == false;
        }

        private void WaitEvent(int timeout)
        {
            Packet keyEvent = session.ReceivePacket(Math.Max(timeout, 1));
            if (keyEvent != null)
            {
                OnEvent(keyEvent);
            }
        }

        public void Poll()
        {
            link.Close();
        }

        public void Configure(LockFlags flags, int timeout = -1, LockFlags mask = LockFlags.None, int interval = 250)
        {
            // no-op for this device
        }

        public void SetEnabled(bool enabled)
        {
            // no-op for this device
        }

        public bool IsKeyWired()
        {
            return false;
        }

        public bool ReconnectsAfterFirmware()
        {
            return false;
        }

        public KeyClient CreateKeyClient(DeviceId id)
        {
            return new KeyClient(session, id);
        }

        public KeyDeviceRegisters CreateKeyRegisters(DeviceId id)
        {
            throw new UserFacingException(Nordevel.I18N._T("unsupported.key.type"));
        }

        public byte[] ReadEndpoint(ConfigOption area, int offset, int length)
        {
            throw new UserFacingException(Nordevel.I18N._T("unsupported.key.type"));
        }

        public void WriteEndpoint(ConfigOption area, int offset, byte[] data, ProgressCallback progress = null)
        {
            throw new UserFacingException(Nordevel.I18N._T("unsupported.key.type"));
        }
    }
}
