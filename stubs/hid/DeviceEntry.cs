// Stand-in, not part of the product: one device of the simulated-device state file.
using System.Collections.Generic;

namespace Stubs.Hid
{
    /// <summary>
    /// A plugged-in device as the state file names it, and its state (what is on it), which the
    /// simulated device of its product id reads.
    /// </summary>
    internal class DeviceEntry
    {
        public int ProductId;
        public int VendorId;
        public string Serial;
        public string Path;
        public string Product;
        public string Manufacturer;
        public Dictionary<string, object> State;
    }
}
