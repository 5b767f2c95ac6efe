// Stand-in, not part of the product: the base of the simulated HID devices behind
// stubs/hid/NativeMethods.cs.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using NordeVel.KeyApi;

namespace Stubs.Hid
{
    /// <summary>
    /// A simulated device. The host's output reports arrive in OnReport, Send queues input reports
    /// for the host to read, and Tick runs while the host waits for one, so a device can act on
    /// its state (Entry.State, kept current from the state file). This base speaks no protocol:
    /// it takes every report and never answers.
    /// </summary>
    internal class SimulatedDevice
    {
        public const int ReportLength = 64;

        private readonly Queue<byte[]> input = new Queue<byte[]>();
        private volatile bool gone;

        public DeviceEntry Entry;

        /// <summary>
        /// One 64-byte output report from the host.
        /// </summary>
        protected virtual void OnReport(byte[] report)
        {
        }

        /// <summary>
        /// Called about every 100 ms while the host waits for an input report.
        /// </summary>
        protected virtual void Tick()
        {
        }

        /// <summary>
        /// Queues data as input reports of 64 bytes, the last one zero-padded.
        /// </summary>
        protected void Send(byte[] data)
        {
            lock (input)
            {
                for (int offset = 0; offset < data.Length; offset += ReportLength)
                {
                    byte[] report = new byte[ReportLength];
                    Array.Copy(data, offset, report, 0, Math.Min(ReportLength, data.Length - offset));
                    input.Enqueue(report);
                }
                Monitor.PulseAll(input);
            }
        }

        /// <summary>
        /// Marks the device unplugged: every later read or write throws.
        /// </summary>
        internal void Unplug()
        {
            gone = true;
            lock (input)
            {
                Monitor.PulseAll(input);
            }
        }

        internal void Receive(byte[] report)
        {
            CheckPlugged();
            OnReport(report);
        }

        /// <summary>
        /// The next input report, or null when none came within timeoutMs.
        /// </summary>
        internal byte[] Take(int timeoutMs)
        {
            Stopwatch waited = Stopwatch.StartNew();
            while (true)
            {
                CheckPlugged();
                Tick();
                lock (input)
                {
                    if (input.Count > 0)
                    {
                        return input.Dequeue();
                    }
                    int left = timeoutMs - (int)waited.ElapsedMilliseconds;
                    if (left <= 0)
                    {
                        return null;
                    }
                    Monitor.Wait(input, Math.Min(left, 100));
                }
            }
        }

        private void CheckPlugged()
        {
            SimulatedBus.Refresh();
            if (gone)
            {
                throw new NativeMethods("device " + Entry.Path + " was unplugged");
            }
        }
    }
}
