using System;
using System.IO;
using System.Text;
using App.Credentials;
using App.Server.Faults;
using Codec;
using NordeVel.Tests.Support;
using Xunit;

namespace NordeVel.Tests
{
    [Collection("Worker")]
    public class StationDriveTests
    {
        [Fact]
        public void TheStationIdIsReadFromTheKeyFileOnTheDrive()
        {
            string drive = Path.Combine(Path.GetTempPath(), "nv-drive-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(drive);
            // A drive without the key file throws FileNotFoundException.
            Assert.Throws<FileNotFoundException>(() => UsbStation.ReadKey(drive));

            // Only the header at the start of STATION.KST is read; the bytes after it do not
            // matter.
            File.WriteAllBytes(Path.Combine(drive, "STATION.KST"), Encoding.ASCII.GetBytes("KSTHEAD1480A00000A1B2C3Drest of the file"));
            DeviceId id = UsbStation.ReadKey(drive);
            Assert.Equal(0x48, id.ProductId);
            Assert.Equal("10.00", id.GetVersionString());
            // The serial string begins with the separator that is passed in.
            Assert.Equal(" 0A1B2C3D", id.ToSerialString(' '));
            Directory.Delete(drive, true);
        }

        [Fact]
        public void TheCommandPacketCarriesCodeKeyFileHeaderAndDataUnderACrc()
        {
            KstFileInfo kst = new KstFileInfo();
            kst.RawHeader = Encoding.ASCII.GetBytes("KSTHEAD15700000A0A1B2C3Drest of the file");
            byte[] data = new byte[224];
            data[0] = 0x11;
            data[223] = 0x22;

            byte[] packet = KeyCommandBuilder.BuildCommandPacket(32, kst, data, 153u, null);

            // 1 code byte + 4-byte number + 24 header bytes + 2-byte length = 31, then the 224
            // data bytes, then a 2-byte CRC: 257 in all.
            Assert.Equal(31 + 224 + 2, packet.Length);
            Assert.Equal(32, packet[0]);
            Assert.Equal(153u, ByteConverter.ToUInt32(packet, 1));
            // Only the first 24 bytes of the raw header go into the packet.
            Assert.Equal("KSTHEAD15700000A0A1B2C3D", Encoding.ASCII.GetString(packet, 5, 24));
            Assert.Equal(224, ByteConverter.ToUInt16(packet, 29));
            Assert.Equal(new byte[] { 0x11, 0x22 }, new[] { packet[31], packet[31 + 223] });
            // A CRC run over the whole packet, including its own trailing CRC, comes to 0 for an
            // intact packet.
            Assert.Equal(0, ByteConverter.Crc16(packet, 0, -1));
            // Flipping a single bit must break that.
            packet[100] ^= 1;
            Assert.NotEqual(0, ByteConverter.Crc16(packet, 0, -1));
        }

        [Fact]
        public void APluggedReaderIsRegisteredThroughTheSessionShownReadyAndLeftWhenUnplugged()
        {
            using (ServerStandIn server = new ServerStandIn())
            {
                Devices.Set("{ \"pid\": 355, \"serial\": \"0A1B2C3D\", \"state\": { \"version\": \"1.02\" } }");
                ScriptedUI ui = new ScriptedUI();
                ui.Settings.ServerURL = server.Url;
                // Matches on "digits:" with the colon, as recorded lines read "name: args".
                ui.Answer = line => line.StartsWith("digits:") ? ScriptedUI.Digits("12345678") : null;
                ui.Start();
                try
                {
                    ui.WaitFor("footer: RFID reader  0A1B2C3D, firmware 1.02");
                    ui.WaitFor("info: The RFID reader is ready.");
                    Assert.True(ui.Saw("digits:"));
                    // The status report from the reader carries its serial.
                    Assert.Contains("630102000A1B2C3D", server.WaitForLog("status report from"));
                    Devices.None();
                    // Unplugging goes back to the no-device state without an error.
                    ui.WaitFor("noDevice:");
                    Assert.False(ui.Saw("error:"));
                }
                finally
                {
                    // The worker is stopped and the device removed even on failure, so the next
                    // test in the Worker collection starts clean.
                    ui.Stop();
                    Devices.None();
                    Devices.ForgetCredentials();
                }
            }
        }
    }
}
