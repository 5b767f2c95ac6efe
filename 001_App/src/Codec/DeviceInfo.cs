namespace Codec
{
    /// <summary>
    /// One present HID device as DeviceEnumerator finds it; open it with new DeviceLink(path).
    /// </summary>
    public class DeviceInfo
    {
        private readonly string path;
        private readonly short productId;

        public DeviceInfo(string serial, string manufacturer, string friendlyName, string path, short productId, short vendorId)
        {
            this.path = path;
            this.productId = productId;
        }

        public string GetPath()
        {
            return path;
        }

        public int GetProductId()
        {
            return (ushort)productId;
        }
    }
}
