// Stand-in for the Windows HID, SetupAPI and file functions (not part of the product). Compiled
// instead of 001_App/src/Platform/Windows/NativeMethods.cs off Windows: the same members, answered
// by the simulated devices of SimulatedBus.
using System;
using System.Collections.Generic;
using System.Text;
using Stubs.Hid;

namespace NordeVel.KeyApi
{
    public partial class NativeMethods
    {
        private static readonly Guid HidGuid = new Guid("4d1e55b2-f16f-11cf-88cb-001111000030");
        private static readonly Dictionary<long, object> Handles = new Dictionary<long, object>();
        private static long lastHandle;

        public static void HidD_GetHidGuid(out Guid hidGuid)
        {
            hidGuid = HidGuid;
        }

        /// <summary>
        /// Lists the devices plugged in now; the state file is read again.
        /// </summary>
        public static IntPtr SetupDiGetClassDevs(ref Guid classGuid, string enumerator, IntPtr hwndParent, int flags)
        {
            // Ignores the class GUID, enumerator and flags and lists every simulated device,
            // unlike SetupAPI, which returns only the devices that match them.
            return NewHandle(SimulatedBus.Enumerate());
        }

        public static bool SetupDiEnumDeviceInterfaces(IntPtr deviceInfoSet, int deviceInfoData, ref Guid classGuid, uint memberIndex, ref InterfaceEntry data)
        {
            List<SimulatedDevice> devices = (List<SimulatedDevice>)Lookup(deviceInfoSet);
            if (memberIndex >= devices.Count)
            {
                return false;
            }
            data.InterfaceClassGuid = classGuid;
            data.Reserved = new IntPtr(memberIndex);
            return true;
        }

        /// <summary>
        /// Ignores detailSize and always succeeds without setting requiredSize, unlike SetupAPI,
        /// which fails with an insufficient-buffer error when detailSize is too small.
        /// </summary>
        public static bool SetupDiGetDeviceInterfaceDetail(IntPtr deviceInfoSet, ref InterfaceEntry data, ref DeviceDetail detail, uint detailSize, ref uint requiredSize, IntPtr deviceInfoData)
        {
            List<SimulatedDevice> devices = (List<SimulatedDevice>)Lookup(deviceInfoSet);
            detail.DevicePath = devices[data.Reserved.ToInt32()].Entry.Path;
            return true;
        }

        public static bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet)
        {
            return Release(deviceInfoSet);
        }

        /// <summary>
        /// Opens the simulated device at the path, or gives InvalidHandleValue when none is plugged in there.
        /// </summary>
        public static IntPtr CreateFile(string fileName, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template)
        {
            SimulatedDevice device = SimulatedBus.Find(fileName);
            return device == null ? InvalidHandleValue : NewHandle(device);
        }

        public static bool CloseHandle(IntPtr handle)
        {
            return Release(handle);
        }

        public static bool HidD_GetProductString(IntPtr device, StringBuilder buffer, int bufferLength)
        {
            buffer.Append(Device(device).Entry.Product);
            return true;
        }

        public static bool HidD_GetSerialNumberString(IntPtr device, StringBuilder buffer, int bufferLength)
        {
            buffer.Append(Device(device).Entry.Serial);
            return true;
        }

        public static bool HidD_GetManufacturerString(IntPtr device, StringBuilder buffer, int bufferLength)
        {
            buffer.Append(Device(device).Entry.Manufacturer);
            return true;
        }

        public static bool HidD_GetAttributes(IntPtr device, ref DeviceAttributes attributes)
        {
            DeviceEntry entry = Device(device).Entry;
            attributes.VendorID = (ushort)entry.VendorId;
            attributes.ProductID = (ushort)entry.ProductId;
            return true;
        }

        /// <summary>
        /// Waits up to timeoutMs for the device's next input report and puts it after a zero
        /// report id; 0 when none came. Throws when the device has been unplugged.
        /// </summary>
        internal static int ReadReport(IntPtr device, byte[] buf, int timeoutMs)
        {
            byte[] report = Device(device).Take(timeoutMs);
            if (report == null)
            {
                return 0;
            }
            buf[0] = 0;
            Array.Copy(report, 0, buf, 1, report.Length);
            return report.Length + 1;
        }

        internal static void WriteReport(IntPtr device, byte[] buf, int timeoutMs)
        {
            byte[] report = new byte[buf.Length - 1];
            Array.Copy(buf, 1, report, 0, report.Length);
            Device(device).Receive(report);
        }

        private static SimulatedDevice Device(IntPtr handle)
        {
            SimulatedDevice device = Lookup(handle) as SimulatedDevice;
            if (device == null)
            {
                throw new NativeMethods("not a device handle");
            }
            return device;
        }

        private static IntPtr NewHandle(object target)
        {
            lock (Handles)
            {
                Handles[++lastHandle] = target;
                return new IntPtr(lastHandle);
            }
        }

        private static object Lookup(IntPtr handle)
        {
            lock (Handles)
            {
                object target;
                if (!Handles.TryGetValue(handle.ToInt64(), out target))
                {
                    throw new NativeMethods("invalid handle");
                }
                return target;
            }
        }

        private static bool Release(IntPtr handle)
        {
            lock (Handles)
            {
                return Handles.Remove(handle.ToInt64());
            }
        }
    }
}
