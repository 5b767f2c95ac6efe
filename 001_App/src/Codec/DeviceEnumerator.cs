/*
 * Lists the HID device interfaces present on the system through SetupAPI. For each interface it
 * resolves the device path, opens the device, reads its vendor and product ids, records a
 * DeviceInfo and closes the handle again. Interfaces whose device cannot be opened are left out.
 * The device information set is destroyed once enumeration ends.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

using NordeVel.KeyApi;

namespace Codec
{
    internal class DeviceEnumerator
    {
        /// <summary>
        /// Returns one entry per openable interface, in SetupAPI enumeration order, or an empty
        /// list when none are found.
        /// </summary>
        public static List<DeviceInfo> EnumerateDevices()
        {
            Guid hidGuid;
            List<DeviceInfo> devices = new List<DeviceInfo>();
            NativeMethods.HidD_GetHidGuid(out hidGuid);
            IntPtr deviceInfoSet = NativeMethods.SetupDiGetClassDevs(ref hidGuid, null, IntPtr.Zero, 2 | 16); // DIGCF_PRESENT | DIGCF_DEVICEINTERFACE
            NativeMethods.InterfaceEntry interfaceData;
            interfaceData = new NativeMethods.InterfaceEntry();
            // SetupAPI requires cbSize to hold the structure size before the first call; the same
            // struct is then reused for every index.
            interfaceData.cbSize = Marshal.SizeOf<NativeMethods.InterfaceEntry>(interfaceData);
            uint iMemberIndex = 0;
            // Indices run upward from 0, and the loop ends at the first index for which the call
            // returns false, which marks the end of the list.
            while (NativeMethods.SetupDiEnumDeviceInterfaces(deviceInfoSet, 0, ref hidGuid, iMemberIndex, ref interfaceData))
            {
                short PID, VID;

                string devPath = GetDevicePath(deviceInfoSet, ref interfaceData);

                IntPtr devHandle = OpenDevice(devPath);

                if (devHandle != NativeMethods.InvalidHandleValue)
                {
                    string FRN = "uncomment if you need this";
                    string iSerial = "uncomment if you need this";
                    string iManuf = "uncomment if you need this";

                    ReadIds(devHandle, out PID, out VID);

                    DeviceInfo info = new DeviceInfo(iSerial, iManuf, FRN, devPath, PID, VID);
                    devices.Add(info);

                    // The handle is needed only for reading the ids, so it is closed right away;
                    // DeviceInfo keeps the path for opening the device later.
                    NativeMethods.CloseHandle(devHandle);
                }

                iMemberIndex++;
            }

            NativeMethods.SetupDiDestroyDeviceInfoList(deviceInfoSet);

            return devices;
        }

        private static IntPtr OpenDevice(string devPath)
        {
            // GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, OPEN_EXISTING, FILE_FLAG_OVERLAPPED
            return NativeMethods.CreateFile(devPath, 0xC0000000, 3, IntPtr.Zero, 3, 0x40000000, IntPtr.Zero);
        }

        /// <summary>
        /// cbSize is set to the detail structure's fixed header size for the current pointer width,
        /// 8 in a 64-bit process and 5 otherwise. iDetailLength passes the full buffer size. A
        /// failed lookup yields "?" as the path instead of an exception.
        /// </summary>
        private static string GetDevicePath(IntPtr deviceInfoSet, ref NativeMethods.InterfaceEntry interfaceData)
        {
            NativeMethods.DeviceDetail detail;
            detail = new NativeMethods.DeviceDetail();
            uint iDetailLength = (uint)Marshal.SizeOf<NativeMethods.DeviceDetail>(detail);
            detail.cbSize = Marshal.SizeOf(typeof(IntPtr)) == 8 ? 8 : 5;
            if (!NativeMethods.SetupDiGetDeviceInterfaceDetail(deviceInfoSet, ref interfaceData, ref detail, iDetailLength, ref iDetailLength, IntPtr.Zero)) return "?"; // failed response
            return detail.DevicePath; // success
        }

        private static string ReadProduct(IntPtr h)
        {
            StringBuilder val = new StringBuilder(256);
            string rs = string.Empty;

            if (NativeMethods.HidD_GetProductString(h, val, val.Capacity)) rs = val.ToString();
            return rs;
        }

        private static string ReadSerial(IntPtr h)
        {
            StringBuilder val = new StringBuilder(256);
            string rs = string.Empty;

            if (NativeMethods.HidD_GetSerialNumberString(h, val, val.Capacity)) rs = val.ToString();
            return rs;
        }

        private static string ReadManufacturer(IntPtr h)
        {
            StringBuilder val = new StringBuilder(256);
            string rs = string.Empty;

            if (NativeMethods.HidD_GetManufacturerString(h, val, val.Capacity)) rs = val.ToString();
            return rs;
        }

        /// <summary>
        /// Sets the structure's Size before calling HidD_GetAttributes; when the call fails, both
        /// ids come back as -1.
        /// </summary>
        private static void ReadIds(IntPtr handle, out short productId, out short vendorId)
        {
            NativeMethods.DeviceAttributes attributes;
            attributes = new NativeMethods.DeviceAttributes();
            attributes.Size = Marshal.SizeOf<NativeMethods.DeviceAttributes>(attributes);
            if (NativeMethods.HidD_GetAttributes(handle, ref attributes) == false)
            {
                productId = -1;
                vendorId = -1;
                return;
            }
            productId = (short)attributes.ProductID;
            vendorId = (short)attributes.VendorID;
        }
    }
}
