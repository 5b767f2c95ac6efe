using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

using NordeVel.KeyApi;

namespace Codec
{
    /// <summary>
    /// Lists present device interfaces and reads vendor and product ids from each one that can be
    /// opened.
    /// </summary>
    internal class DeviceEnumerator
    {
        public static List<DeviceInfo> EnumerateDevices()
        {
            Guid e2;
            List<DeviceInfo> p = new List<DeviceInfo>();
            NativeMethods.A(out e2);
            // Only devices currently present that expose an interface are listed.
            IntPtr dN = NativeMethods.A(ref e2, null, IntPtr.Zero, 2 | 16); // DIGCF_PRESENT | DIGCF_DEVICEINTERFACE
            NativeMethods.InterfaceEntry dO;
            dO = new NativeMethods.InterfaceEntry();
            // The size field must be set before the interface enumeration call accepts the struct.
            dO.A = Marshal.SizeOf<NativeMethods.InterfaceEntry>(dO);
            uint iMemberIndex = 0;
            // Enumeration stops when the call fails, which happens after the last index.
            while (NativeMethods.A(dN, 0, ref e2, iMemberIndex, ref dO))
            {
                short PID, VID;

                string devPath = GetDevicePath(dN, ref dO);

                IntPtr devHandle = OpenDevice(devPath);

                // Devices that cannot be opened are skipped and not listed.
                if (devHandle != NativeMethods.rz)
                {
                    string FRN = "uncomment if you need this";
                    string iSerial = "uncomment if you need this";
                    string iManuf = "uncomment if you need this";

                    ReadIds(devHandle, out PID, out VID);

                    DeviceInfo t = new DeviceInfo(iSerial, iManuf, FRN, devPath, PID, VID);
                    p.Add(t);

                    // Handle is closed right after the ids are read; callers open their own link
                    // by path.
                    NativeMethods.A(devHandle);
                }

                iMemberIndex++;
            }

            // Releases the device list handle obtained above.
            NativeMethods.B(dN);

            return p;
        }

        private static IntPtr OpenDevice(string devPath)
        {
            // GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ | FILE_SHARE_WRITE, OPEN_EXISTING, FILE_FLAG_OVERLAPPED
            IntPtr hd = NativeMethods.A(devPath, 0xC0000000, 3, IntPtr.Zero, 3, 0x40000000, IntPtr.Zero);
            return hd;
        }

        private static string GetDevicePath(IntPtr dN, ref NativeMethods.InterfaceEntry dO)
        {
            NativeMethods.DeviceDetail dP;
            dP = new NativeMethods.DeviceDetail();
            uint iDetailLength = (uint)Marshal.SizeOf<NativeMethods.DeviceDetail>(dP);
            // The detail struct's size field differs by process bitness: 8 in a 64-bit process, 5
            // in a 32-bit one.
            dP.A = Marshal.SizeOf(typeof(IntPtr)) == 8 ? 8 : 5;
            // Path "?" marks a device whose details could not be read.
            if (!NativeMethods.A(dN, ref dO, ref dP, iDetailLength, ref iDetailLength, IntPtr.Zero)) return "?"; // failed response
            return dP.sk; // success
        }

        private static string ReadProduct(IntPtr h)
        {
            StringBuilder val = new StringBuilder(256);
            string rs = string.Empty;

            if (NativeMethods.A(h, val, val.Capacity)) rs = val.ToString();
            return rs;
        }

        private static string ReadSerial(IntPtr h)
        {
            StringBuilder val = new StringBuilder(256);
            string rs = string.Empty;

            if (NativeMethods.a(h, val, val.Capacity)) rs = val.ToString();
            return rs;
        }

        private static string ReadManufacturer(IntPtr h)
        {
            StringBuilder val = new StringBuilder(256);
            string rs = string.Empty;

            if (NativeMethods.B(h, val, val.Capacity)) rs = val.ToString();
            return rs;
        }

        private static void ReadIds(IntPtr cN, out short o, out short p)
        {
            NativeMethods.DeviceAttributes dL;
            dL = new NativeMethods.DeviceAttributes();
            dL.A = Marshal.SizeOf<NativeMethods.DeviceAttributes>(dL);
            bool b = NativeMethods.A(cN, ref dL);
            if (b == false)
            {
                // -1 ids mark a device whose attributes could not be read; they will not match a
                // real product id.
                o = -1;
                p = -1;
                return;
            }
            o = (short)dL.sh;
            p = (short)dL.a;
        }
    }
}
