namespace Nordevel.Properties
{
    using System.Drawing;
    using System.IO;

    /// <summary>
    /// Pictures and firmware images embedded in the program from 001_App/Resources. All are
    /// placeholders: the pictures are blank and the firmware images hold a line of text.
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// USB station firmware, version 10.
        /// </summary>
        internal static byte[] HIDStation10
        {
            get { return Read("HIDStation10.bin"); }
        }

        /// <summary>
        /// IR encoder firmware, version 3.09.
        /// </summary>
        internal static byte[] FlashDrive0309
        {
            get { return Read("FlashDrive0309.bin"); }
        }

        /// <summary>
        /// Bluetooth radio (RN4871) firmware, version 1.45.
        /// </summary>
        internal static byte[] RN4871_v145
        {
            get { return Read("RN4871_v145.bin"); }
        }

        /// <summary>
        /// RFID card reader firmware.
        /// </summary>
        internal static byte[] RfidReaderFirmware
        {
            get { return Read("RfidReaderFirmware.bin"); }
        }

        internal static Bitmap enroller
        {
            get { return new Bitmap(new MemoryStream(Read("enroller.png"))); }
        }

        internal static Bitmap key_ready
        {
            get { return new Bitmap(new MemoryStream(Read("key_ready.png"))); }
        }

        internal static Bitmap card_issue_mode
        {
            get { return new Bitmap(new MemoryStream(Read("card_issue_mode.png"))); }
        }

        private static byte[] Read(string name)
        {
            using (Stream s = typeof(Resources).Assembly.GetManifestResourceStream("Nordevel.Resources." + name))
            using (MemoryStream m = new MemoryStream())
            {
                s.CopyTo(m);
                return m.ToArray();
            }
        }
    }
}
