using App.Credentials;

namespace App.Server.Faults {
/// <summary>
/// The identity block of a fob; Serial and GetSerial() are the same id.
/// </summary>
internal class FobIdentity {

	public FobIdentity(DeviceId serial) {
		Serial = serial;
	}

	public DeviceId Serial { get; private set; }

	public DeviceId GetSerial() {
		return Serial;
	}
}

}
