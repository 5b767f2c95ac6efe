using System;
using System.Collections.Generic;
using NordeVel.KeyApi;

namespace Codec
{
    /// <summary>
    /// An open HID device that moves data in 64-byte reports; the report id byte the system puts
    /// in front of each report is hidden. A failed read or write, as when the device is unplugged,
    /// throws a DeviceException.
    /// </summary>
    public class DeviceLink
    {
        private const int ReportLength = 64;
        private const int DefaultWriteTimeout = 1000;
        private IntPtr handle;

        public DeviceLink(string path)
        {
            // GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, OPEN_EXISTING, FILE_FLAG_OVERLAPPED
            handle = NativeMethods.CreateFile(path, 0xC0000000, 3, IntPtr.Zero, 3, 0x40000000, IntPtr.Zero);
            if (handle == NativeMethods.InvalidHandleValue)
            {
                throw new NativeMethods("cannot open " + path);
            }
        }

        /// <summary>
        /// The present devices whose product id is in the list.
        /// </summary>
        public static List<DeviceInfo> Query(int[] productIds)
        {
            return DeviceEnumerator.EnumerateDevices().FindAll(d => Array.IndexOf(productIds, d.GetProductId()) >= 0);
        }

        /// <summary>
        /// The first present device with the product id, or null.
        /// </summary>
        public static DeviceInfo Find(int productId)
        {
            List<DeviceInfo> found = Query(new int[] { productId });
            return found.Count > 0 ? found[0] : null;
        }

        public void Close()
        {
            if (handle != IntPtr.Zero)
            {
                NativeMethods.CloseHandle(handle);
                handle = IntPtr.Zero;
            }
        }

        /// <summary>
        /// One input report, or null when none came within timeoutMs (0 only takes one already
        /// there).
        /// </summary>
        public byte[] ReadReport(int timeoutMs)
        {
            byte[] buf = new byte[ReportLength + 1];
            int n = NativeMethods.ReadReport(handle, buf, timeoutMs);
            if (n == 0)
            {
                return null;
            }
            byte[] report = new byte[n - 1];
            Array.Copy(buf, 1, report, 0, report.Length);
            return report;
        }

        /// <summary>
        /// Fills count bytes from offset with the reports that follow; false when one does not
        /// come within timeoutMs.
        /// </summary>
        public bool TryRead(byte[] buf, int offset, int count, int timeoutMs)
        {
            while (count > 0)
            {
                byte[] report = ReadReport(timeoutMs);
                if (report == null)
                {
                    return false;
                }
                int n = Math.Min(count, report.Length);
                Array.Copy(report, 0, buf, offset, n);
                offset += n;
                count -= n;
            }
            return true;
        }

        /// <summary>
        /// Writes data as consecutive output reports, the last one zero-padded. Each report may
        /// take timeoutMs; 0 means 1000.
        /// </summary>
        public void Write(byte[] data, int timeoutMs = 0)
        {
            if (timeoutMs <= 0)
            {
                timeoutMs = DefaultWriteTimeout;
            }
            for (int offset = 0; offset < data.Length; offset += ReportLength)
            {
                byte[] buf = new byte[ReportLength + 1];
                Array.Copy(data, offset, buf, 1, Math.Min(ReportLength, data.Length - offset));
                NativeMethods.WriteReport(handle, buf, timeoutMs);
            }
        }

        public void Log(string message, bool logToLog)
        {
            Nordevel.SupportLog.log(message, logToLog, false);
        }
    }
}
