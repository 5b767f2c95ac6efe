using System;
using System.IO;
using App.Credentials;
using Codec;
using DeviceProtocol;
using NordeVel.KeyApi;
using Nordevel;

namespace App.Server.Faults
{
	/// <summary>
	/// Programs locks with a lock programmer or a USB-C key, between the device and the server.
	/// A run registers the device with the server, updates the programmer's firmware when the
	/// server has a newer image, then serves one lock: waits for it, programs it and waits until
	/// it is taken out. A lock of type 2 (LockSummary.LockType) is a second-generation lock, whose
	/// server plan is a JSON configuration the device applies whole; any other is programmed the
	/// first-generation way with the server's password and 128-byte configuration.
	/// </summary>
	public class KeyProgrammingSession : IEventWaiter
	{
		private const int Gen2LockType = 2;

		/// <summary>
		/// The programmer passes a frame with this command to a second-generation lock; the
		/// status byte names the operation, the address the event index.
		/// </summary>
		private const int Gen2Command = 3;
		private const int Gen2ReadInfo = 1;
		private const int Gen2EventCount = 2;
		private const int Gen2ReadEvent = 3;
		private const int Gen2ApplyConfig = 4;

		private Nordevel.WorkerContext context;

		private IProgrammer programmer;

		private WorkerUpdateUI ui;

		public KeyProgrammingSession(Nordevel.WorkerContext context, IProgrammer programmer)
		{
			this.context = context;
			this.programmer = programmer;
		}

		public void Run()
		{
			ui = context.getWUI();
			DeviceId id = programmer.GetDeviceId();
			string hwSerial = ByteConverter.ToHex(id.GetBytes(), false);
			ServerClient server = new ServerSession(context, this).OpenSession(id);
			LockRecord programmerKey = server.AddProgrammerKey(id);
			ui.wrkUpdateFooter(I18N._T("communicator.firmware", programmer.GetName(), id.ToSerialString(' '), id.GetVersionString()), null);
			LandeRenProgrammer landeRen = programmer as LandeRenProgrammer;
			if (landeRen != null && UpdateFirmware(server, landeRen, id))
			{
				return;
			}
			programmer.SetClock(DateTime.UtcNow);

			ui.wrkShowInfo(I18N._T("lockprog.insertLock"));
			LockSummary summary = programmer.ReadLockSummary();
			while (summary == null)
			{
				context.CheckCancel(0);
				summary = programmer.TryReadLock();
			}
			string lockName = I18N._T("lockprog.lock", ByteConverter.ToHex(summary.Serial, false));
			try
			{
				programmer.ApplyLockSummary(summary);
				if (summary.LockType == Gen2LockType)
				{
					ProgramGen2(server, hwSerial, lockName);
				}
				else
				{
					ProgramGen1(server, hwSerial, programmerKey, summary, lockName);
				}
				ui.wrkShowInfo(I18N._T("lockprog.done", lockName));
			}
			catch (LockException ex)
			{
				SupportLog.log(ex);
				// A lock that went away midway shows as a failed command on the programmer.
				ui.wrkShowError(programmer.ReadLockSummary() == null ? I18N._T("lock.was.removed") : ex.Message);
			}
			finally
			{
				programmer.Release();
			}

			// The lock-out event may have been drained while a command ran, so the lock is also
			// asked for now and then.
			for (int i = 1; !programmer.IsLockRemoved(); i++)
			{
				context.CheckCancel(0);
				if (i % 4 == 0 && programmer.ReadLockSummary() == null)
				{
					break;
				}
			}
		}

		/// <summary>
		/// Bytes 3 and 4 of the server's image are its firmware version; an empty reply means
		/// the server has none.
		/// </summary>
		private bool UpdateFirmware(ServerClient server, LandeRenProgrammer landeRen, DeviceId id)
		{
			byte[] image = server.GetLockProgrammerFirmware();
			if (image.Length < 5 || id.CompareFirmware(image[3], image[4]) >= 0)
			{
				return false;
			}
			ui.wrkProgress(I18N._T("lockprog.upgradingFirmware"), I18N._T("version.to", id.GetVersionString(), image[3] + "." + image[4].ToString("D2")));
			landeRen.ProgramFirmware(image, ui.wrkProgressIncrement, context.CheckCancel);
			return true;
		}

		/// <summary>
		/// The server's record for the lock holds its password (header) and new configuration
		/// (extension). A configured lock's 49-byte status, followed by its events, is saved
		/// before it is configured again.
		/// </summary>
		private void ProgramGen1(ServerClient server, string hwSerial, LockRecord programmerKey, LockSummary summary, string lockName)
		{
			ui.wrkProgress(I18N._T("lockprog.reading"), lockName);
			LockRecord record = server.GetLockConfig(ByteConverter.ToHex(programmerKey.HeaderBytes(), false), hwSerial, ByteConverter.ToHex(summary.Serial, false), null, false);
			byte[] password = record.HeaderBytes();
			if (!summary.IsUnconfigured)
			{
				byte[] events = programmer.ReadLockEvents(password, ui.wrkProgressIncrement);
				ResponseData status = programmer.ReadLockStatus(password);
				server.SaveLockStatus(ByteConverter.Concat(status.Data, events));
			}
			ui.wrkProgress(I18N._T("lockprog.configuring"), lockName);
			LockCommandResult result = programmer.ConfigureLockWithPassword(password, record.ExtensionBlock());
			if (result.Status == LockCommandResult.ResultCode.Code189)
			{
				throw new WrongPasswordException();
			}
			if (result.Status != LockCommandResult.ResultCode.Success)
			{
				SupportLog.log("configuring the lock failed: " + result, true, false);
				throw new CommunicationException();
			}
			programmer.ReloadLock();
		}

		/// <summary>
		/// The lock's public info names it to the server; its events are saved before the plan
		/// is applied, then the server is told the configuration is done.
		/// </summary>
		private void ProgramGen2(ServerClient server, string hwSerial, string lockName)
		{
			LockSession key = programmer as LockSession;
			ui.wrkProgress(I18N._T("lockprog.reading"), lockName);
			Gen2LockInfo info = new Gen2LockInfo();
			info.PublicInfo = key != null ? key.ReadPublicInfo() : SendGen2Frame("gen2ReadInfo", Gen2ReadInfo, 0, null);
			Gen2LockConfigPlan plan = server.GetGen2LockConfigPlan(info, null);
			int count = key != null ? key.ReadCount() : (int)ByteConverter.ToUInt32(SendGen2Frame("gen2EventCount", Gen2EventCount, 0, null), 0);
			MemoryStream events = new MemoryStream();
			for (int i = 0; i < count; i++)
			{
				byte[] record = key != null ? key.ReadEvent(i) : SendGen2Frame("gen2ReadEvent", Gen2ReadEvent, i, null);
				events.Write(record, 0, record.Length);
				ui.wrkProgressIncrement(i + 1, count);
			}
			server.SaveGen2LockEvents(events.ToArray(), hwSerial, info);
			ui.wrkProgress(I18N._T("lockprog.configuring"), lockName);
			if (key != null)
			{
				key.ApplyUnifiedConfig(plan.Data);
			}
			else
			{
				SendGen2Frame("gen2UnifiedConfig", Gen2ApplyConfig, 0, plan.Data);
			}
			server.FinishGen2LockConfig(info, hwSerial);
		}

		private byte[] SendGen2Frame(string name, int operation, int index, byte[] data)
		{
			PacketFrame frame = new PacketFrame(name, Gen2Command, operation);
			frame.Address = index;
			if (data != null)
			{
				frame.Payload = data;
			}
			return ((LandeRenProgrammer)programmer).SendFrameWithRetry(frame, 1).Payload;
		}

		public AppEvent WaitFor(Category category)
		{
			return context.WaitForAppEvent(category);
		}
	}
}
