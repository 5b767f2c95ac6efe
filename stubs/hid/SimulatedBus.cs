// Stand-in, not part of the product: the simulated USB bus behind stubs/hid/NativeMethods.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Stubs.Hid
{
    /// <summary>
    /// Which devices are plugged in, and what is on them, comes from a JSON state file: the path
    /// in NORDEVEL_DEVICES, else stubs/hid/devices.json of the checkout the program runs from. The
    /// file is read again at every enumeration, and before any device I/O once it has changed, so
    /// it can be edited while the program runs; a device whose entry is gone is unplugged.
    /// </summary>
    internal static class SimulatedBus
    {
        /// <summary>
        /// The simulated device class of each product id. A product id without one gets a device
        /// that speaks no protocol.
        /// </summary>
        private static readonly Dictionary<int, Func<SimulatedDevice>> Products = new Dictionary<int, Func<SimulatedDevice>>
        {
            // 374, the USB station with old firmware: present, answers nothing.
            { 374, () => new SimulatedDevice() },
            // 380, the enroller: cards, scan buttons, IR relay, firmware upgrade.
            { 380, () => new SimulatedEnroller() },
            // 323, the lock programmer: a lock in it, firmware upgrade.
            { 323, () => new SimulatedProgrammer() },
            // 328, 372, 369: the USB station with a key on it, the USB-C key, the legacy USB key.
            { 328, () => new SimulatedUsbStation() }, { 372, () => new SimulatedUsbKey() }, { 369, () => new SimulatedUsbKey() },
            // 324, the IR encoder: a key in front of it, firmware upgrade.
            { 324, () => new SimulatedIrEncoder() },
            // 355, the RFID card reader: its id, serial and card-read blocks.
            { 355, () => new SimulatedRfidReader() },
            // 343, the web station 2: commands, firmware, configuration, system log.
            { 343, () => new SimulatedWebStation2() },
        };

        private static readonly object Sync = new object();
        private static readonly string StateFile = FindStateFile();
        private static Dictionary<string, SimulatedDevice> plugged = new Dictionary<string, SimulatedDevice>();
        private static DateTime readStamp = DateTime.MinValue;

        public static List<SimulatedDevice> Enumerate()
        {
            lock (Sync)
            {
                Read();
                return new List<SimulatedDevice>(plugged.Values);
            }
        }

        public static SimulatedDevice Find(string path)
        {
            lock (Sync)
            {
                Refresh();
                SimulatedDevice device;
                plugged.TryGetValue(path, out device);
                return device;
            }
        }

        /// <summary>
        /// Reads the state file again if it changed since the last read.
        /// </summary>
        public static void Refresh()
        {
            lock (Sync)
            {
                if (Stamp() != readStamp)
                {
                    Read();
                }
            }
        }

        private static DateTime Stamp()
        {
            return File.Exists(StateFile) ? File.GetLastWriteTimeUtc(StateFile) : DateTime.MinValue;
        }

        private static void Read()
        {
            readStamp = Stamp();
            List<DeviceEntry> entries;
            try
            {
                entries = Parse(File.Exists(StateFile) ? File.ReadAllText(StateFile) : "{}");
            }
            catch (Exception ex)
            {
                // A file caught half-saved leaves the devices as they were until the next change.
                Console.Error.WriteLine("device state file " + StateFile + ": " + ex.Message);
                return;
            }
            Dictionary<string, SimulatedDevice> next = new Dictionary<string, SimulatedDevice>();
            foreach (DeviceEntry entry in entries)
            {
                SimulatedDevice device;
                if (!plugged.TryGetValue(entry.Path, out device) || device.Entry.ProductId != entry.ProductId)
                {
                    Func<SimulatedDevice> create;
                    device = Products.TryGetValue(entry.ProductId, out create) ? create() : new SimulatedDevice();
                }
                device.Entry = entry;
                next[entry.Path] = device;
            }
            foreach (KeyValuePair<string, SimulatedDevice> old in plugged)
            {
                SimulatedDevice kept;
                if (!next.TryGetValue(old.Key, out kept) || kept != old.Value)
                {
                    old.Value.Unplug();
                }
            }
            plugged = next;
        }

        /// <summary>
        /// { "devices": [ { "pid": 374, "vid": 0, "serial": "...", "path": "...", "state": {...} } ] }
        /// with whole-line // comments allowed. Only pid is required.
        /// </summary>
        private static List<DeviceEntry> Parse(string text)
        {
            text = Regex.Replace(text, @"^\s*//.*$", "", RegexOptions.Multiline);
            Dictionary<string, object> root = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(text);
            List<DeviceEntry> entries = new List<DeviceEntry>();
            object devices;
            if (root == null || !root.TryGetValue("devices", out devices))
            {
                return entries;
            }
            foreach (Dictionary<string, object> item in (object[])devices)
            {
                DeviceEntry entry = new DeviceEntry();
                entry.ProductId = Convert.ToInt32(item["pid"]);
                entry.VendorId = item.ContainsKey("vid") ? Convert.ToInt32(item["vid"]) : 0;
                entry.Serial = item.ContainsKey("serial") ? (string)item["serial"] : "";
                entry.Path = item.ContainsKey("path") ? (string)item["path"] : "sim-hid-" + entry.ProductId + "-" + entry.Serial;
                entry.Product = item.ContainsKey("product") ? (string)item["product"] : "";
                entry.Manufacturer = item.ContainsKey("manufacturer") ? (string)item["manufacturer"] : "";
                entry.State = item.ContainsKey("state") ? (Dictionary<string, object>)item["state"] : new Dictionary<string, object>();
                entries.Add(entry);
            }
            return entries;
        }

        private static string FindStateFile()
        {
            string path = Environment.GetEnvironmentVariable("NORDEVEL_DEVICES");
            if (!string.IsNullOrEmpty(path))
            {
                return Path.GetFullPath(path);
            }
            for (DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
            {
                string candidate = Path.Combine(dir.FullName, "stubs", "hid", "devices.json");
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
            return Path.GetFullPath(Path.Combine("stubs", "hid", "devices.json"));
        }
    }
}
