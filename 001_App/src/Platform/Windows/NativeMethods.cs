using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace NordeVel.KeyApi
{
    /// <summary>
    /// The Windows half: SetupAPI, HID and overlapped file calls. Reads and writes wait on the
    /// overlapped event and cancel the request when the timeout passes.
    /// </summary>
    public partial class NativeMethods
    {
        /// <summary>
        /// The read or write was queued and will finish later; any other error is a hard failure.
        /// </summary>
        private const int ErrorIoPending = 997;
        /// <summary>
        /// The event was signalled. Any other wait result, such as a timeout or a failed wait, is
        /// treated as no transfer.
        /// </summary>
        private const uint WaitObject0 = 0;

        [DllImport("hid.dll", EntryPoint = "HidD_GetHidGuid")]
        public static extern void HidD_GetHidGuid(out Guid hidGuid);

        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetClassDevsA", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern IntPtr SetupDiGetClassDevs(ref Guid classGuid, string enumerator, IntPtr hwndParent, int flags);

        [DllImport("setupapi.dll", EntryPoint = "SetupDiEnumDeviceInterfaces", SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInterfaces(IntPtr deviceInfoSet, IntPtr deviceInfoData, ref Guid classGuid, uint memberIndex, ref InterfaceEntry data);

        /// <summary>
        /// Lets callers pass the device-info pointer as an int, 0 for none.
        /// </summary>
        public static bool SetupDiEnumDeviceInterfaces(IntPtr deviceInfoSet, int deviceInfoData, ref Guid classGuid, uint memberIndex, ref InterfaceEntry data)
        {
            return SetupDiEnumDeviceInterfaces(deviceInfoSet, new IntPtr(deviceInfoData), ref classGuid, memberIndex, ref data);
        }

        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceInterfaceDetailA", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool SetupDiGetDeviceInterfaceDetail(IntPtr deviceInfoSet, ref InterfaceEntry data, ref DeviceDetail detail, uint detailSize, ref uint requiredSize, IntPtr deviceInfoData);

        [DllImport("setupapi.dll", EntryPoint = "SetupDiDestroyDeviceInfoList", SetLastError = true)]
        public static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

        /// <summary>
        /// Transfer expects a handle opened for overlapped I/O. On other handles ReadFile blocks
        /// and the timeout has no effect.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CreateFileA", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern IntPtr CreateFile(string fileName, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);

        [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr handle);

        [DllImport("hid.dll", EntryPoint = "HidD_GetProductString", CharSet = CharSet.Unicode)]
        public static extern bool HidD_GetProductString(IntPtr device, StringBuilder buffer, int bufferLength);

        [DllImport("hid.dll", EntryPoint = "HidD_GetSerialNumberString", CharSet = CharSet.Unicode)]
        public static extern bool HidD_GetSerialNumberString(IntPtr device, StringBuilder buffer, int bufferLength);

        [DllImport("hid.dll", EntryPoint = "HidD_GetManufacturerString", CharSet = CharSet.Unicode)]
        public static extern bool HidD_GetManufacturerString(IntPtr device, StringBuilder buffer, int bufferLength);

        [DllImport("hid.dll", EntryPoint = "HidD_GetAttributes")]
        public static extern bool HidD_GetAttributes(IntPtr device, ref DeviceAttributes attributes);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ReadFile(IntPtr file, IntPtr buffer, uint count, out uint read, ref NativeOverlapped overlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool WriteFile(IntPtr file, IntPtr buffer, uint count, out uint written, ref NativeOverlapped overlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetOverlappedResult(IntPtr file, ref NativeOverlapped overlapped, out uint transferred, bool wait);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CancelIo(IntPtr file);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr CreateEvent(IntPtr security, bool manualReset, bool initialState, string name);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);

        /// <summary>
        /// Reads one input report (report id first) into buf; returns its length, or 0 when none
        /// came within timeoutMs.
        /// </summary>
        internal static int ReadReport(IntPtr device, byte[] buf, int timeoutMs)
        {
            // buf.Length is the count asked for, so buf should be sized to the device's input
            // report.
            return Transfer(device, buf, timeoutMs, true);
        }

        /// <summary>
        /// Writes one output report (report id first); a write that does not finish within
        /// timeoutMs fails.
        /// </summary>
        internal static void WriteReport(IntPtr device, byte[] buf, int timeoutMs)
        {
            // A write that completes with 0 bytes also counts as timed out here.
            if (Transfer(device, buf, timeoutMs, false) == 0)
            {
                throw new NativeMethods("HID write timed out");
            }
        }

        private static int Transfer(IntPtr device, byte[] buf, int timeoutMs, bool read)
        {
            // Manual reset and initially unsignalled. Each transfer creates its own event and
            // closes it in the finally.
            IntPtr completed = CreateEvent(IntPtr.Zero, true, false, null);
            // Pinned so the address handed to the kernel stays valid for the whole transfer,
            // including the time after a cancel until the wait below ends.
            GCHandle pinned = GCHandle.Alloc(buf, GCHandleType.Pinned);
            try
            {
                // This record and the pinned buffer must stay put until the kernel is done. Every
                // exit after a queued transfer first waits for it to end.
                NativeOverlapped overlapped = new NativeOverlapped();
                overlapped.EventHandle = completed;
                uint count;
                bool done = read
                    ? ReadFile(device, pinned.AddrOfPinnedObject(), (uint)buf.Length, out count, ref overlapped)
                    : WriteFile(device, pinned.AddrOfPinnedObject(), (uint)buf.Length, out count, ref overlapped);
                // Read straight after the call, before another API call can overwrite the last
                // error.
                int error = done ? 0 : Marshal.GetLastWin32Error();
                if (!done && error != ErrorIoPending)
                {
                    throw new NativeMethods("HID " + (read ? "read" : "write") + " failed, error " + error);
                }
                // A transfer that completed at once skips the wait.
                if (!done && WaitForSingleObject(completed, (uint)timeoutMs) != WaitObject0)
                {
                    // The cancel asks the request to stop, and the waiting GetOverlappedResult
                    // makes sure it has ended before the buffer is unpinned and the event closed.
                    // Its result and count are dropped.
                    CancelIo(device);
                    GetOverlappedResult(device, ref overlapped, out count, true);
                    return 0;
                }
                // The event is already signalled here, or the call finished at once, so this only
                // collects the count without waiting.
                if (!GetOverlappedResult(device, ref overlapped, out count, false))
                {
                    throw new NativeMethods("HID " + (read ? "read" : "write") + " failed, error " + Marshal.GetLastWin32Error());
                }
                return (int)count;
            }
            finally
            {
                pinned.Free();
                CloseHandle(completed);
            }
        }
    }
}
