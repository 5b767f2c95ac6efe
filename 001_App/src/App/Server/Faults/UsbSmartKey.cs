using System.Collections.Generic;
using App.Credentials;
using Codec;
using NordeVel.KeyApi;

namespace App.Server.Faults
{
    /// <summary>
    /// USB-C key (PID 372): the key is itself the USB device, on a cable. It speaks the Packet
    /// protocol of the USB station (HidStation) without a station in between: SmartPackets go to
    /// the key, and what it reports comes as events. It re-enumerates after a firmware write, so
    /// ReconnectsAfterFirmware is true and Reconnect finds it again.
    /// </summary>
    public partial class UsbSmartKey : IFrameSource
    {
        private DeviceLink link;
        private readonly int productId;
        private DeviceId key;

        /// <summary>
        /// The key's packet transport; Reconnect points it at the new link.
        /// </summary>
        internal readonly ProtocolSession session;

        /// <summary>
        /// Events the key sent while a command ran, oldest first; NextEvent takes them.
        /// </summary>
        private readonly Queue<Packet> events = new Queue<Packet>();

        public UsbSmartKey(DeviceLink link, CancelCallback waiter) : this(link, waiter, 372)
        {
        }

        protected UsbSmartKey(DeviceLink link, CancelCallback waiter, int productId)
        {
            this.link = link;
            this.productId = productId;
            session = HidStation.Connect(link, waiter, events.Enqueue);
        }

        /// <summary>
        /// The next event from the key (acked), waiting up to timeout ms; null when none came.
        /// </summary>
        internal Packet NextEvent(int timeout)
        {
            return events.Count > 0 ? events.Dequeue() : session.ReceivePacket(timeout);
        }

        /// <summary>
        /// Opens the key again after it restarted as a new USB device; false while it is not
        /// back.
        /// </summary>
        public bool Reconnect()
        {
            DeviceInfo found = DeviceLink.Find(productId);
            if (found == null)
            {
                return false;
            }
            try
            {
                DeviceLink reopened = new DeviceLink(found.GetPath());
                link.Close();
                link = reopened;
            }
            catch (DeviceException)
            {
                return false;
            }
            session.Port = link;
            events.Clear();
            return true;
        }

        /// <summary>
        /// The key is the communicator, so this is the key's own id.
        /// </summary>
        public DeviceId GetVersion()
        {
            return GetKeyId(false);
        }

        /// <summary>
        /// Closes the link; a key that restarts comes back through Reconnect.
        /// </summary>
        public void Disconnect()
        {
            link.Close();
        }

        public virtual string GetName()
        {
            return "USB-C Key";
        }

        /// <summary>
        /// The key's id, read from the key once (again with force).
        /// </summary>
        public DeviceId GetKeyId(bool force = false)
        {
            if (force || key == null)
            {
                key = CreateKeyClient(null).GetBasicInfo().Key;
            }
            return key;
        }

        /// <summary>
        /// The key is always there while it is plugged in.
        /// </summary>
        public DeviceId WaitForKey(int timeout)
        {
            return GetKeyId(false);
        }

        public void Poll()
        {
            link.Close();
        }

        /// <summary>
        /// The key is taken away by unplugging it, which makes the read throw; until then this
        /// waits up to timeout ms and is false.
        /// </summary>
        public bool WaitForKeyRemoval(int timeout)
        {
            PollFor(timeout);
            return false;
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
            return true;
        }

        public bool ReconnectsAfterFirmware()
        {
            return true;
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
