using System;
using App.Credentials;

namespace Codec
{
    /// <summary>
    /// Reads a byte stream that spans input reports; bytes left in a report are kept for the next
    /// read.
    /// </summary>
    public class ByteStream
    {
        private readonly DeviceLink link;
        private byte[] report;
        private int position;
        /// <summary>
        /// How long each report is waited for, in ms.
        /// </summary>
        public int TimeoutMs;

        public ByteStream(DeviceLink link, int timeoutMs)
        {
            this.link = link;
            TimeoutMs = timeoutMs;
        }

        /// <summary>
        /// Fills count bytes from offset; throws NoResponseException when a report does not come
        /// in time.
        /// </summary>
        public void Read(byte[] buf, int offset, int count)
        {
            while (count > 0)
            {
                if (report == null || position >= report.Length)
                {
                    report = link.ReadReport(TimeoutMs);
                    position = 0;
                    if (report == null)
                    {
                        throw new NoResponseException();
                    }
                }
                int n = Math.Min(count, report.Length - position);
                Array.Copy(report, position, buf, offset, n);
                position += n;
                offset += n;
                count -= n;
            }
        }
    }
}
