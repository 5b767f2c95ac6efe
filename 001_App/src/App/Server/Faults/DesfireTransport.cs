using System;
using System.Collections.Generic;
using System.Text;

using App.Credentials;
using Nordevel;
using SimpleJson;

namespace App.Server.Faults {
/// <summary>
/// Talks to a fob (or tells a lock) in front of one reader of the device it is given, relayed
/// over that device's IR link: IR command FobCommand, sub = the operation, address = the reader
/// (0 front, 1 rear). Every reply starts with a u16 result, 0 when the fob did it.
/// </summary>
internal class DesfireTransport {

	public const int FobCommand = 0x46;
	public const int Identify = 1;        // reply [kind: 1 fob, 2 lock]
	public const int ReadInfo = 2;        // reply [id 8][config id u32][mV u16][flags: 1 other system][label UTF-8]
	public const int ReadEventLog = 3;    // reply the events, 16 bytes each
	public const int ClearEventLog = 4;
	public const int WriteClock = 5;      // [LockDateTime 8][utc offset i16][dst offset i16], minutes
	public const int WriteClockReporting = 6; // [on]
	public const int WriteAccessCode = 7; // [known][code], code = [key length][key][value]
	public const int Reset = 8;           // [code]
	public const int ClearAll = 9;
	public const int WriteConfigId = 10;  // [id u32]
	public const int WriteConfigFile = 11; // [index][offset u16][length u16][data]; index 0 at 0 drops the old files
	public const int WriteFirmware = 12;  // [offset u32][length u32][data]
	public const int FinishFirmware = 13;
	public const int ChunkSize = 128;

	private IFrameSource device;
	private DesfireMode reader;

	public DesfireTransport(IFrameSource device, DesfireMode reader) {
		this.device = device;
		this.reader = reader;
	}

	/// <summary>
	/// The kind of device at the reader: Fob or Lock.
	/// </summary>
	public DesfireMode Mode {
		get {
			byte[] kind = Send(Identify, null);
			if (kind.Length > 0 && kind[0] == 1) {
				return DesfireMode.Fob;
			}
			if (kind.Length > 0 && kind[0] == 2) {
				return DesfireMode.Lock;
			}
			throw new ProtocolException("unknown device at the reader");
		}
	}

	public object GetDevice() {
		return device;
	}

	/// <summary>
	/// The id the server session is opened for: the device that relays to the fob.
	/// </summary>
	public DeviceId GetDeviceId() {
		return device.GetVersion();
	}

	/// <summary>
	/// Non-null while a fob answers at the reader.
	/// </summary>
	public DeviceId DetectFob() {
		try {
			return ReadFobInfo().GetDeviceId();
		} catch (ProtocolException) {
			return null;
		}
	}

	public FobInfo ReadFobInfo() {
		byte[] info = Send(ReadInfo, null);
		if (info.Length < 15) {
			throw new MalformedResponseException();
		}
		DeviceId id = new DeviceId(info, 0);
		if (!id.IsValid()) {
			throw new ProtocolException("corrupt fob serial");
		}
		return new FobInfo(id, Encoding.UTF8.GetString(info, 15, info.Length - 15), ByteConverter.ToUInt16(info, 12) / 1000.0,
			ByteConverter.ToUInt32(info, 8), (info[14] & 1) != 0);
	}

	public byte[] ReadEvents() {
		return Send(ReadEventLog, null);
	}

	public void ClearEvents() {
		Send(ClearEventLog, null);
	}

	/// <summary>
	/// dateTime holds year, month, day, hour, minute and second; the offsets are minutes.
	/// </summary>
	public bool SetClock(JsonObject dateTime, int utcOffset, int dstOffset) {
		DateTime time = new DateTime(Convert.ToInt32(dateTime["year"]), Convert.ToInt32(dateTime["month"]), Convert.ToInt32(dateTime["day"]),
			Convert.ToInt32(dateTime["hour"]), Convert.ToInt32(dateTime["minute"]), Convert.ToInt32(dateTime["second"]));
		LockDateTime clock = new LockDateTime { Year = (byte)(time.Year - 2000), Month = (byte)time.Month, Day = (byte)time.Day,
			Hour = (byte)time.Hour, Minute = (byte)time.Minute, Second = (byte)time.Second, IsValid = true, Weekday = (byte)time.DayOfWeek };
		byte[] data = new byte[12];
		clock.WriteTo(data, 0);
		ByteConverter.WriteUInt16((ushort)utcOffset, data, 8);
		ByteConverter.WriteUInt16((ushort)dstOffset, data, 10);
		return Try(WriteClock, data);
	}

	public bool SetClockReporting(bool enabled) {
		return Try(WriteClockReporting, new byte[] { (byte)(enabled ? 1 : 0) });
	}

	/// <summary>
	/// Opens the fob with the code, or writes it on a fob that has none. A fob taken as known must
	/// take it: its refusal throws, so that the caller's count of failures applies.
	/// </summary>
	public bool SetAccessCode(AccessCode accessCode, bool fobIsKnown) {
		byte[] data = ByteConverter.Concat(new byte[] { (byte)(fobIsKnown ? 1 : 0) }, CodeBytes(accessCode));
		if (fobIsKnown) {
			Send(WriteAccessCode, data);
			return true;
		}
		return Try(WriteAccessCode, data);
	}

	/// <summary>
	/// Clears the fob's code, config id and files; the fob must hold that code or none. Its refusal
	/// throws, so that the caller's count of failures applies.
	/// </summary>
	public bool ResetFob(AccessCode accessCode) {
		Send(Reset, CodeBytes(accessCode));
		return true;
	}

	public bool ClearConfig() {
		return Try(ClearAll, null);
	}

	public bool SetConfigId(uint configId) {
		byte[] data = new byte[4];
		ByteConverter.WriteUInt32(configId, data, 0);
		return Try(WriteConfigId, data);
	}

	public OperationResult LoadConfigFiles(List<byte[]> configFiles, WorkerUpdateUI ui) {
		OperationResult result = new OperationResult();
		int total = 0;
		int done = 0;
		foreach (byte[] file in configFiles) {
			total += file.Length;
		}
		for (int index = 0; index < configFiles.Count; index++) {
			byte[] file = configFiles[index];
			for (int offset = 0; offset < file.Length; offset += ChunkSize) {
				byte[] chunk = ByteConverter.Slice(file, offset, Math.Min(file.Length, offset + ChunkSize));
				byte[] head = new byte[5];
				head[0] = (byte)index;
				ByteConverter.WriteUInt16((ushort)offset, head, 1);
				ByteConverter.WriteUInt16((ushort)file.Length, head, 3);
				if (!Try(WriteConfigFile, ByteConverter.Concat(head, chunk))) {
					result.SetSuccess(false);
					result.SetMessage(I18N._T("flock.error.failedToLoadConfigFile"));
					return result;
				}
				done += chunk.Length;
				ui.wrkProgressIncrement(done, total);
			}
		}
		return result;
	}

	/// <summary>
	/// Sends the image in chunks; the fob checks it whole and runs it from its next start.
	/// </summary>
	public bool UpgradeFirmware(byte[] image, WorkerUpdateUI ui) {
		for (int offset = 0; offset < image.Length; offset += ChunkSize) {
			byte[] head = new byte[8];
			ByteConverter.WriteUInt32((uint)offset, head, 0);
			ByteConverter.WriteUInt32((uint)image.Length, head, 4);
			if (!Try(WriteFirmware, ByteConverter.Concat(head, ByteConverter.Slice(image, offset, Math.Min(image.Length, offset + ChunkSize))))) {
				return false;
			}
			ui.wrkProgressIncrement(offset, image.Length);
		}
		ui.wrkProgressIncrement(image.Length, image.Length);
		return Try(FinishFirmware, null);
	}

	private static byte[] CodeBytes(AccessCode code) {
		byte[] key = (code == null ? null : code.GetKey()) ?? new byte[0];
		byte[] value = (code == null ? null : code.GetValue()) ?? new byte[0];
		return ByteConverter.Concat(ByteConverter.Concat(new byte[] { (byte)key.Length }, key), value);
	}

	private byte[] Exchange(int operation, byte[] data) {
		return ((ILockSession)device).SendCommandShort(FobCommand, operation, reader == DesfireMode.Rear ? 1 : 0, data).Payload;
	}

	/// <summary>
	/// The reply after its result; a refusal throws.
	/// </summary>
	private byte[] Send(int operation, byte[] data) {
		byte[] reply = Exchange(operation, data);
		int result = ByteConverter.ToUInt16(reply, 0);
		if (result != 0) {
			throw new ProtocolException("fob refused operation " + operation + " (" + result + ")");
		}
		return ByteConverter.Slice(reply, 2, reply.Length);
	}

	private bool Try(int operation, byte[] data) {
		return ByteConverter.ToUInt16(Exchange(operation, data), 0) == 0;
	}
}

}
