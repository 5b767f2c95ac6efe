using System.Threading;
using Codec;

namespace App.Server.Faults
{
    /// <summary>
    /// Legacy USB key (PID 369): a key that is itself the USB device, speaking the same Packet
    /// protocol as the USB-C key. It is given no cancel check, so a resend just waits.
    /// </summary>
    public class UsbKeyLegacy : UsbSmartKey
    {
        public UsbKeyLegacy(DeviceLink link) : base(link, Thread.Sleep, 369)
        {
        }

        public override string GetName()
        {
            return "USB Key";
        }
    }
}
