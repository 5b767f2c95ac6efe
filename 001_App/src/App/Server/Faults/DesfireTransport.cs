using System;
using System.Collections.Generic;

using App.Credentials;
using Nordevel;
using SimpleJson;

namespace App.Server.Faults {
/// <summary>
/// Talks to a fob (or tells a lock) in front of one reader of the device it is given, relayed
/// over that device's IR link.
/// </summary>
internal class DesfireTransport {

	internal const string Issue = "Enroller: fob sync (front and rear) and battery-lock setup";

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
		get { throw new NotImplementedException(Issue); }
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
		throw new NotImplementedException(Issue);
	}

	public FobInfo ReadFobInfo() {
		throw new NotImplementedException(Issue);
	}

	public byte[] ReadEvents() {
		throw new NotImplementedException(Issue);
	}

	public void ClearEvents() {
		throw new NotImplementedException(Issue);
	}

	public bool SetClock(JsonObject dateTime, int utcOffset, int dstOffset) {
		throw new NotImplementedException(Issue);
	}

	public bool SetClockReporting(bool enabled) {
		throw new NotImplementedException(Issue);
	}

	public bool SetAccessCode(AccessCode accessCode, bool fobIsKnown) {
		throw new NotImplementedException(Issue);
	}

	public bool ResetFob(AccessCode accessCode) {
		throw new NotImplementedException(Issue);
	}

	public bool ClearConfig() {
		throw new NotImplementedException(Issue);
	}

	public bool SetConfigId(uint configId) {
		throw new NotImplementedException(Issue);
	}

	public OperationResult LoadConfigFiles(List<byte[]> configFiles, WorkerUpdateUI ui) {
		throw new NotImplementedException(Issue);
	}

	public bool UpgradeFirmware(byte[] image, WorkerUpdateUI ui) {
		throw new NotImplementedException(Issue);
	}
}

}
