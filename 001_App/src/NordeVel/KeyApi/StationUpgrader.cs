/*
 * Finds removable drives by volume label and runs the matching device task. UpgradeDevices rejects
 * a legacy IR encoder. For a USB station or RFID reader it asks for confirmation, reads the device
 * id, writes new firmware, polls until the device reappears under a new HID path, then sends the
 * saved serial back to it. For a Web Station, ConfigureWebStation reads its id from the KST file,
 * gets a config from a server session, writes it to the drive, confirms it with the server and
 * waits for the drive to be unplugged. Confirmations, and server-side waits through the
 * IEventWaiter implementation, all go to the same WorkerContext.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Nordevel;
using Codec;
using App.Server;
using App.Credentials;
using App.Server.Faults;

namespace NordeVel.KeyApi
{
	internal class StationUpgrader : IEventWaiter
	{
		public StationUpgrader(WorkerContext context)
		{
			this.context = context;
			this.ui = context.getWUI();
		}

		/// <summary>
		/// Maps each ready removable drive's upper-cased volume label to its root name, so the
		/// labels checked in UpgradeDevices match whatever case the label uses.
		/// </summary>
		private static Dictionary<string, string> GetRemovableDrives()
		{
			Dictionary<string, string> drives = new Dictionary<string, string>();
			foreach (DriveInfo driveInfo in DriveInfo.GetDrives())
			{
				// An exception from any one drive skips only that drive. This includes Add
				// throwing on a repeated label, so the first drive with a given label wins.
				try
				{
					if (driveInfo.DriveType == DriveType.Removable)
					{
						if (driveInfo.IsReady)
						{
							string label = driveInfo.VolumeLabel.ToUpper();
							drives.Add(label, driveInfo.Name);
						}
					}
				}
				catch (Exception)
				{
				}
			}
			return drives;
		}

		/// <summary>
		/// Returns the first device in current whose GetPath() matches none in before, or null if
		/// every device was already known.
		/// </summary>
		private DeviceInfo FindNewDevice(List<DeviceInfo> before, List<DeviceInfo> current)
		{
			// Devices are matched only by GetPath() string, so a device that comes back under a
			// path already in before is not counted as new.
			foreach (DeviceInfo device in current)
			{
				bool found = false;
				foreach (DeviceInfo known in before)
				{
					if (known.GetPath() == device.GetPath())
					{
						found = true;
						break;
					}
				}
				if (found == false)
				{
					return device;
				}
			}
			return null;
		}

		/// <summary>
		/// The order of checks sets precedence. An IR encoder aborts even if other drives are
		/// present, a USB station wins over an RFID reader, and that wins over a Web Station. With
		/// none of these, the method returns having done nothing.
		/// </summary>
		public void UpgradeDevices()
		{
			Dictionary<string, string> drives = StationUpgrader.GetRemovableDrives();
			if (drives.ContainsKey("IR ENCODER"))
			{
				throw new UserFacingException(I18N._T("legacy.ir.encoder.found.this.version.of.nordevel.only.supports.the.encoder"));
			}
			if (drives.ContainsKey("USB STATION"))
			{
				string stationDrive = drives["USB STATION"];
				this.ui.wrkShowConfirm(I18N._T("your.usb.station.needs.new.firmware.to.work.with.this.version.of.nordevel"), I18N._T("upgrade"), null);
				if (!this.context.WaitForAppEvent(Category.Confirmation).Confirmed)
				{
					throw new UserFacingException(I18N._T("upgrade.canceled.please.unplug.usb.station"));
				}
				this.ui.wrkProgress(I18N._T("preparing.to.upgrade.station"), "");
				// The id is read from the drive before the firmware write, because it is sent back
				// to the re-enumerated device afterwards.
				DeviceId stationId = UsbStation.ReadKey(stationDrive);
				int[] stationPids = new int[] { 328 };
				// This snapshot of HID devices with the ids in stationPids is taken before
				// flashing, so FindNewDevice can tell the rebooted station apart from devices
				// already attached.
				List<DeviceInfo> stationsBefore = DeviceLink.Query(stationPids);
				this.ui.wrkProgress(I18N._T("upgrading.usb.station.firmware", new object[] { I18N._T("do.not.unplug.the.usb.cable") }), "");
				this.ui.wrkUpdateStationIDBeingUpdated(stationId.ToSerialString(' '));
				UsbStation.WriteFirmware(stationDrive);
				DeviceInfo newDevice = null;
				int attempts = 0;
				// The loop has no attempt limit. It ends only when FindNewDevice returns a device
				// or a call inside it throws.
				while (newDevice == null)
				{
					attempts++;
					// The reconnect hint is shown once, on the 15th pass.
					if (attempts == 15)
					{
						this.ui.wrkProgress(I18N._T("the.station.has.not.reconnected.yet"), I18N._T("try.unplug.it.and.then.reconnect.it"));
					}
					this.context.CheckCancel(1000);
					newDevice = this.FindNewDevice(stationsBefore, DeviceLink.Query(stationPids));
				}
				this.ui.wrkProgress(I18N._T("verifying.upgrade"), "");
				Thread.Sleep(500);
				DeviceLink link = new DeviceLink(newDevice.GetPath());
				try
				{
					HidStation station = new HidStation(link, new CancelCallback(this.context.CheckCancel));
					// The link is closed in the finally block even if the HidStation constructor
					// or Transmit throws.
					station.Transmit(stationId.GetSerialBytes());
				}
				finally
				{
					link.Close();
				}
				this.ui.wrkShowInfo(I18N._T("success"));
				this.context.CheckCancel(2000);
				return;
			}
			else if (drives.ContainsKey("RFID READER"))
			{
				string readerDrive = drives["RFID READER"];
				this.ui.wrkShowConfirm(I18N._T("your.rfid.reader.needs.new.firmware.to.work.with.this.version.of.nordevel"), I18N._T("upgrade"), null);
				if (!this.context.WaitForAppEvent(Category.Confirmation).Confirmed)
				{
					throw new UserFacingException(I18N._T("upgrade.canceled.please.unplug.rfid.reader"));
				}
				this.ui.wrkProgress(I18N._T("preparing.to.upgrade.reader"), "");
				DeviceId readerId = RfidReaderStation.ReadRfidKey(readerDrive);
				SupportLog.log("Serial before upgrade: " + readerId.ToSerialString(' '), true, false);
				int[] readerPids = new int[] { 355 };
				List<DeviceInfo> readersBefore = DeviceLink.Query(readerPids);
				this.ui.wrkProgress(I18N._T("upgrading.rfid.reader.firmware", new object[] { I18N._T("do.not.unplug.the.usb.cable") }), "");
				this.ui.wrkUpdateStationIDBeingUpdated(readerId.ToSerialString(' '));
				RfidReaderStation.WriteRfidFirmware(readerDrive);
				DeviceInfo newReader = null;
				int readerAttempts = 0;
				while (newReader == null)
				{
					readerAttempts++;
					// The RFID reader gets the hint on the 25th pass rather than the 15th.
					if (readerAttempts == 25)
					{
						this.ui.wrkProgress(I18N._T("the.reader.has.not.reconnected.yet"), I18N._T("try.unplug.it.and.then.reconnect.it"));
					}
					this.context.CheckCancel(1000);
					newReader = this.FindNewDevice(readersBefore, DeviceLink.Query(readerPids));
				}
				this.ui.wrkProgress(I18N._T("verifying.upgrade"), "");
				Thread.Sleep(500);
				DeviceLink readerLink = new DeviceLink(newReader.GetPath());
				try
				{
					RfidReader reader = new RfidReader(readerLink, new CancelCallback(this.context.CheckCancel));
					reader.Transmit(readerId.GetSerialBytes());
				}
				finally
				{
					readerLink.Close();
				}
				this.ui.wrkShowInfo(I18N._T("success"));
				this.context.CheckCancel(2000);
				return;
			}
			else
			{
				if (drives.ContainsKey("WEB STATION"))
				{
					string webStationDrive = drives["WEB STATION"];
					this.ui.wrkShowConfirm("Web Station Found. Click Configure to update the network settings in the Web Station.", "Configure", "Cancel");
					if (!this.context.WaitForAppEvent(Category.Confirmation).Confirmed)
					{
						throw new UserFacingException("Please disconnect the Web Station");
					}
					this.ConfigureWebStation(webStationDrive);
				}
				return;
			}
		}

		private void ConfigureWebStation(string drivePath)
		{
			// drivePath is a drive root name from GetRemovableDrives, so plain concatenation gives
			// a file at the drive root.
			byte[] kstFile = ByteConverter.ReadAllBytes(drivePath + "CYBERKEY.KST");
			byte[] stationIdBytes = new byte[16];
			// Bytes 8 to 23 of the KST file hold the id as 16 text characters. A file shorter than
			// 24 bytes makes Array.Copy throw.
			Array.Copy(kstFile, 8, stationIdBytes, 0, 16);
			SupportLog.log("Web Station ID Hex: " + ((stationIdBytes != null) ? BitConverter.ToString(stationIdBytes) : null), true, false);
			if (stationIdBytes[0] != 53 || stationIdBytes[1] != 55)
			{
				throw new Exception("invalid ID in KST file");
			}
			// The 16 bytes are decoded as UTF-8 text and then parsed as hex, so 16 hex characters
			// become 8 id bytes.
			DeviceId stationId = new DeviceId(ByteConverter.FromHex(Encoding.UTF8.GetString(stationIdBytes)), 0);
			string stationSerial = stationId.ToSerialString(' ');
			this.ui.wrkUpdateFooter("Web Station " + stationSerial + "  Firmware " + stationId.GetVersionString(), null);
			ServerSession session = new ServerSession(this.context, this);
			// Passing this lets the session's waits reach WaitFor, which forwards them to the
			// context.
			ServerClient client = session.OpenSession(stationId, false);
			this.ui.wrkProgress("Getting Config from server", "");
			this.ui.wrkProgress("Writing Config to station", "");
			byte[] config = client.GetWebStationConfig(stationSerial);
			ByteConverter.WriteAllBytes(drivePath + "CYBERKEY.KCG", config);
			Thread.Sleep(1000);
			KstFileInfo kstInfo = new KstFileInfo();
			kstInfo.RawHeader = kstFile;
			byte[] configBlock = new byte[224];
			// Takes config bytes 44 to 267. A config shorter than 268 bytes makes Array.Copy
			// throw.
			Array.Copy(config, 44, configBlock, 0, configBlock.Length);
			// The confirmation packet combines the full KST file, used as the header, with that
			// 224-byte config block.
			byte[] confirmPacket = KeyCommandBuilder.BuildCommandPacket(32, kstInfo, configBlock, 153u, null);
			this.ui.wrkProgress("Clearing change icon", "");
			client.ConfirmWebStationConfig(stationSerial, confirmPacket);
			Thread.Sleep(1000);
			this.ui.wrkShowInfo("Configuration complete. Please unplug the Web Station.");
			// Runs at least once, checking for cancel and sleeping a second per pass until no
			// ready drive labelled WEB STATION remains.
			do
			{
				this.context.CheckCancel(0);
				Thread.Sleep(1000);
			}
			while (StationUpgrader.GetRemovableDrives().ContainsKey("WEB STATION"));
		}

		/// <summary>
		/// Implements IEventWaiter for ServerSession by forwarding to the same context that
		/// UpgradeDevices uses for its own confirmations.
		/// </summary>
		public AppEvent WaitFor(Category category)
		{
			return this.context.WaitForAppEvent(category);
		}

		private WorkerContext context;

		private WorkerUpdateUI ui;
	}
}
