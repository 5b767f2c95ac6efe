using System;
using System.Diagnostics;
using System.Threading;
using App.Credentials;
using Codec;
using Xunit;

namespace NordeVel.Tests
{
    public class ByteConverterTests
    {
        [Fact]
        public void HexIsUpperCaseAndReadsBack()
        {
            byte[] data = { 0x00, 0x1f, 0xa0, 0xff };
            Assert.Equal("001FA0FF", ByteConverter.ToHex(data, false));
            // With spacing on, this starts at index 1 and takes two bytes, 0x1f and 0xa0.
            Assert.Equal("1F A0", ByteConverter.ToHex(data, true, 1, 2));
            Assert.Equal(data, ByteConverter.FromHex("001FA0FF"));
            // Only the low 16 bits are kept, so 0x101ff prints as 0x01FF.
            Assert.Equal("0x01FF", ByteConverter.ToHex16(0x101ff));
        }

        [Fact]
        public void ChecksumsMatchTheirCheckValuesAndTheStoredCrcCancelsOut()
        {
            byte[] check = System.Text.Encoding.ASCII.GetBytes("123456789");
            // "123456789" is the usual check input, and these are its check values. A length of -1
            // runs to the end of the array.
            Assert.Equal(0x4B37, ByteConverter.Crc16(check, 0, -1));
            Assert.Equal(0xCBF43926u, ByteConverter.Crc32(check, 0));

            byte[] framed = new byte[check.Length + 2];
            check.CopyTo(framed, 0);
            // The CRC is stored little-endian after the data, so a CRC over the data and the
            // stored CRC together comes to 0.
            ByteConverter.WriteUInt16(ByteConverter.Crc16(check, 0, check.Length), framed, check.Length);
            Assert.Equal(0, ByteConverter.Crc16(framed, 0, -1));
        }

        [Fact]
        public void IntegersAreLittleEndian()
        {
            byte[] d = new byte[6];
            ByteConverter.WriteUInt16((ushort)0x1234, d, 0);
            ByteConverter.WriteUInt32(0xA1B2C3D4u, d, 2);
            Assert.Equal(new byte[] { 0x34, 0x12, 0xD4, 0xC3, 0xB2, 0xA1 }, d);
            Assert.Equal(0x1234, ByteConverter.ToUInt16(d, 0));
            Assert.Equal(0xA1B2C3D4u, ByteConverter.ToUInt32(d, 2));
        }

        [Fact]
        public void SlicesTakeAnEndIndexAndAppendAdvances()
        {
            byte[] d = { 1, 2, 3, 4, 5 };
            // The end index is exclusive, so 1 to 3 takes the items at 1 and 2.
            Assert.Equal(new byte[] { 2, 3 }, ByteConverter.Slice(d, 1, 3));
            Assert.Equal(new byte[] { 5, 4, 3, 2, 1 }, ByteConverter.Reversed(d));
            byte[] dst = new byte[4];
            int idx = 1;
            ByteConverter.WriteBytes(dst, new byte[] { 9, 8 }, ref idx);
            // The index moves on by the bytes written: 1 + 2 = 3.
            Assert.Equal(3, idx);
            Assert.Equal(new byte[] { 0, 9, 8, 0 }, dst);
        }

        [Fact]
        public void VersionsCompareNumerically()
        {
            // Parts compare as numbers, so "09" equals "9" and "10" is above "9". With equal
            // leading parts, the longer version is higher.
            Assert.Equal(0, ByteConverter.CompareVersions("3.9", "3.09"));
            Assert.True(ByteConverter.CompareVersions("3.9", "3.10") < 0);
            Assert.True(ByteConverter.CompareVersions("2.44.4", "2.44") > 0);
        }
    }

    public class DeviceIdTests
    {
        [Fact]
        public void ParsesAtAnOffsetAndFormats()
        {
            // Offset 1 skips the leading 0xEE, so the id is the eight bytes after it.
            byte[] raw = { 0xEE, 0x44, 3, 9, 0x30, 0x0A, 0x1B, 0x2C, 0x3D };
            DeviceId id = new DeviceId(raw, 1);
            Assert.Equal(0x44, id.ProductId);
            Assert.Equal(3, id.FirmwareMajor);
            // The minor number is printed with two digits, so 9 shows as 09.
            Assert.Equal("3.09", id.GetVersionString());
            // The serial is the last four bytes in hex after the given letter. The 0x30 byte is
            // not part of it.
            Assert.Equal("K0A1B2C3D", id.ToSerialString('K'));
            Assert.Equal(new byte[] { 0x44, 3, 9, 0x30, 0x0A, 0x1B, 0x2C, 0x3D }, id.GetBytes());
            Assert.True(id.CompareFirmware(3, 10) < 0);
            Assert.Equal(0, id.CompareFirmware(3, 9));
            Assert.True(id.CompareFirmware(2, 99) > 0);
        }

        [Fact]
        public void BlankIdsAreNotValid()
        {
            // An id of all zeros or all 0xFF is blank. One nonzero byte is enough to make it
            // valid.
            Assert.False(new DeviceId(new byte[8], 0).IsValid());
            Assert.False(new DeviceId(new byte[] { 255, 255, 255, 255, 255, 255, 255, 255 }, 0).IsValid());
            Assert.True(new DeviceId(new byte[] { 0, 0, 0, 0, 0, 0, 0, 1 }, 0).IsValid());
        }
    }

    public class BlockingQueueTests
    {
        [Fact]
        public void TakingFromAnEmptyQueueTimesOutWithNothing()
        {
            var queue = new BlockingQueue<string>(1);
            Stopwatch watch = Stopwatch.StartNew();
            Assert.Null(queue.blockingDequeue(100));
            // This allows 10 ms of timer slack under the 100 ms asked for.
            Assert.True(watch.ElapsedMilliseconds >= 90);
            Assert.Null(queue.Poll(0));
        }

        [Fact]
        public void AFullQueueRefusesUntilTakenFrom()
        {
            var queue = new BlockingQueue<string>(1);
            Assert.True(queue.blockingEnqueue("a", 0));
            // The capacity is 1, so this offer waits its 50 ms and gives up.
            Assert.False(queue.Offer("b", 50));
            // A timeout of -1 waits for as long as it takes. Taking "a" frees the one slot for
            // "b".
            new Thread(() => { Thread.Sleep(50); queue.blockingDequeue(-1); }).Start();
            Assert.True(queue.blockingEnqueue("b", 2000));
            Assert.Equal("b", queue.blockingDequeue(0));
        }
    }
}
